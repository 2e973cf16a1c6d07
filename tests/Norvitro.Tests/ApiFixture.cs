/*
 * Sets up one running API host for the test collection. AppHost is initialised, pointed at a new
 * SQLite file in the temp folder, given an admin user holding the torroza role and permission plus
 * a plain guest, and started on a free localhost port. The constructor then signs admin in and
 * deploys all tables, throwing unless the host answers 204, so tests start on a seeded database.
 * Client hands out HttpClients with their own cookies that never follow redirects, and the
 * collection definition makes every class tagged "hosts" share this instance serially.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using Examples.ApiHost;
using ServiceStack.Auth;
using ServiceStack.Data;
using ServiceStack.OrmLite;
using Xunit;

namespace Norvitro.Tests
{
    /// <summary>The example API host on a free port with a new SQLite file, its tables deployed by an admin.</summary>
    public class ApiFixture : IDisposable
    {
        public ApiFixture()
        {
            Host = new AppHost();
            Host.Init();
            Host.Container.Register<IDbConnectionFactory>(new OrmLiteConnectionFactory("Data Source=" + Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db"), SqliteDialect.Provider));
            var users = Host.Container.Resolve<IAuthRepository>();
            users.CreateUserAuth(new UserAuth { UserName = "admin", Roles = new List<string> { "torroza" }, Permissions = new List<string> { "torroza" } }, "secret");
            users.CreateUserAuth(new UserAuth { UserName = "guest" }, "guest");
            BaseUrl = "http://localhost:" + Net.FreePort();
            Host.Start(BaseUrl + "/");
            var deploy = Client("admin", "secret").GetAsync("/api/deploy?types=all&action=create").Result;
            if (deploy.StatusCode != HttpStatusCode.NoContent)
                throw new InvalidOperationException("deploy failed: " + deploy.StatusCode);
        }

        public AppHost Host { get; private set; }
        public string BaseUrl { get; private set; }

        /// <summary>A client with its own cookies (or the given ones), signed in when a user is given.</summary>
        public HttpClient Client(string userName = null, string password = null, CookieContainer cookies = null)
        {
            // Redirects are not followed, so tests can assert 302 answers and read their Location
            // header.
            var client = new HttpClient(new HttpClientHandler { CookieContainer = cookies ?? new CookieContainer(), AllowAutoRedirect = false }) { BaseAddress = new Uri(BaseUrl) };
            if (userName != null)
                client.PostAsync("/auth/credentials", new FormUrlEncodedContent(new Dictionary<string, string> { { "UserName", userName }, { "Password", password } })).Result.EnsureSuccessStatusCode();
            return client;
        }

        public void Dispose()
        {
            Host.Dispose();
        }
    }

    [CollectionDefinition("hosts", DisableParallelization = true)]
    public class HostsCollection : ICollectionFixture<ApiFixture> { }
}
