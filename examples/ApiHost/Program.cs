/*
 * Self-hosts the API services over HTTP. Main fixes the working folder, builds AppHost, and calls
 * Init, which runs Configure, before Start; it then blocks forever. Configure fills the container
 * with a SQLite OrmLite factory, an in-memory cache, a Redis pool and the users from the 'users'
 * setting, then adds sign-in, server events and two extra reply formats. Start stores the
 * listening URL in the cache once the host is up.
 */
using System;
using System.Linq;
using System.Threading;
using Funq;
using Norvitro.DataPlatform.API.CustomFormats;
using Norvitro.DataPlatform.API.CustomFormats.Syndication;
using Norvitro.DataPlatform.API.Services;
using Norvitro.DataPlatform.API.Types;
using ServiceStack;
using ServiceStack.Auth;
using ServiceStack.Caching;
using ServiceStack.Configuration;
using ServiceStack.Data;
using ServiceStack.Logging;
using ServiceStack.OrmLite;
using ServiceStack.Redis;

namespace Examples.ApiHost
{
    /// <summary>The host's part for the API services: database, cache, Redis, sign-in, and its own URL in the cache.</summary>
    public class AppHost : AppHostHttpListenerBase
    {
        /// <summary>
        /// Services are found by scanning the assembly that holds TorrozaService.
        /// </summary>
        public AppHost() : base("Norvitro Data Platform API", typeof(TorrozaService).Assembly) { }

        public override void Configure(Container container)
        {
            var settings = new AppSettings();
            // Without a 'db' setting, the database is the SQLite file api.db in the working
            // folder, which Main sets to the program folder.
            container.Register<IDbConnectionFactory>(new OrmLiteConnectionFactory(settings.Get("db", "Data Source=api.db"), SqliteDialect.Provider));
            container.Register<ICacheClient>(new MemoryCacheClient());
            container.Register<IRedisClientsManager>(new PooledRedisClientManager("localhost:6379"));
            var users = new InMemoryAuthRepository();
            // The 'users' setting is a ';'-separated list of name:password:rights. For example,
            // "ops:pw:admin,read" gives user ops the password pw and the rights admin and read. An
            // empty setting adds no users. An entry with fewer than three ':' parts throws
            // IndexOutOfRangeException here, during Init.
            foreach (var user in settings.Get("users", "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(u => u.Split(':')))
            {
                var rights = user[2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                // Each right becomes both a role and a permission, so role checks and permission
                // checks accept the same names.
                users.CreateUserAuth(new UserAuth { UserName = user[0], Roles = rights, Permissions = rights }, user[1]);
            }
            container.Register<IAuthRepository>(users);
            Plugins.Add(new AuthFeature(() => new TorrozaAuthSession(), new IAuthProvider[] { new CredentialsAuthProvider() }));
            Plugins.Add(new ServerEventsFeature());
            // Registered in the container, so services with a public ILog property get this logger
            // when they are autowired.
            container.Register<ILog>(LogManager.GetLogger(typeof(TorrozaService)));
            AtomFormatter.Register(this);
            TorrozaCustomFormat.Register(this);
        }

        public override AppHostHttpListenerBase Start(string urlBase)
        {
            base.Start(urlBase);
            GetCacheClient().Set("api:baseuri", Config.WebHostUrl);
            // Both cache keys get the same URL.
            GetCacheClient().Set("api:external", Config.WebHostUrl);
            return this;
        }
    }

    class Program
    {
        static void Main()
        {
            // The services read their files (placeholders, OpenSearch descriptions) from the program folder.
            System.IO.Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            string url = new AppSettings().Get("url", "http://localhost:8090/");
            new AppHost().Init().Start(url);
            Console.WriteLine("Listening on " + url);
            // Requests are served on background tasks, so Main must stay alive; returning would
            // end the process.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
