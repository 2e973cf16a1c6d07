/*
 * Rebuilds or extends database tables for three groups of types on request from a user holding the
 * torroza role. DeployRequest names the group (all, activity, translation or platform) and an
 * action, and DeployService.Any applies that action to every table of each matching group in turn.
 * GetAuthenticatedClient builds a JSON client for the cached base address that sends the caller's
 * session id as a cookie.
 */
using ServiceStack;
using System;
using Norvitro.DataPlatform.API.Types;
using System.Net;
using ServiceStack.OrmLite;

namespace Norvitro.DataPlatform.API.Services
{
    [Authenticate]
    [RequiredRole("torroza")]
    [Route("/api/deploy")]
    public class DeployRequest : IReturnVoid
    {
        /// <summary>
        /// Compared case-sensitively against 'all', 'activity', 'translation' and 'platform'; any
        /// other value, including null, matches no group.
        /// </summary>
        public string types { get; set; }
        /// <summary>
        /// 'drop' and 'create' are matched ignoring case; every other value falls through to the
        /// alter branch.
        /// </summary>
        public string action { get; set; }

    }

    public class DeployService : TorrozaService
    {

        public void Any(DeployRequest request)
        {
            if (request.types == "all" || request.types == "activity")
            {
                if (request.action.EqualsIgnoreCase("drop"))
                {
                    // DropAndCreateTable discards all existing rows, so 'drop' leaves empty tables
                    // rather than removing them.
                    Db.DropAndCreateTable<ActivityLogEntry>();
                    Db.DropAndCreateTable<ActivityGenerator>();
                    Db.DropAndCreateTable<ActivityLogLevel>();
                }
                else if (request.action.EqualsIgnoreCase("create"))
                {
                    Db.CreateTableIfNotExists<ActivityLogEntry>();
                    Db.CreateTableIfNotExists<ActivityGenerator>();
                    Db.CreateTableIfNotExists<ActivityLogLevel>();
                }
                else
                {
                    // AlterTable only adds columns missing from the table, and creates the table
                    // when it does not exist.
                    Db.AlterTable<ActivityLogEntry>();
                    Db.AlterTable<ActivityGenerator>();
                    Db.AlterTable<ActivityLogLevel>();
                }
            }

            if (request.types == "all" || request.types == "translation")
            {
                if (request.action.EqualsIgnoreCase("drop"))
                {
                    Db.DropAndCreateTable<Translation>();
                }
                else if (request.action.EqualsIgnoreCase("create"))
                {
                    Db.CreateTableIfNotExists<Translation>();
                }
                else
                {
                    Db.AlterTable<Translation>();
                }
            }

            if (request.types == "all" || request.types == "platform")
            {
                if (request.action.EqualsIgnoreCase("drop"))
                {
                    Db.DropAndCreateTable<PlatformComponent>();
                    Db.DropAndCreateTable<PlatformModule>();
                    Db.DropAndCreateTable<PlatformScope>();
                }
                else if (request.action.EqualsIgnoreCase("create"))
                {
                    Db.CreateTableIfNotExists<PlatformComponent>();
                    Db.CreateTableIfNotExists<PlatformModule>();
                    Db.CreateTableIfNotExists<PlatformScope>();
                }
                else
                {
                    Db.AlterTable<PlatformComponent>();
                    Db.AlterTable<PlatformModule>();
                    Db.AlterTable<PlatformScope>();
                }
            }

            // Runs on every request whatever the types and action values, so even a request
            // matching no group extends this table.
            Db.AlterTable<BlacklistInfo>();
        }


        public JsonServiceClient GetAuthenticatedClient()
        {
            // The session id is read once here, and every request from the returned client sends
            // this same value.
            var sessionKey = base.SessionAs<AuthUserSession>().Id;
            var client = new JsonServiceClient(Cache.Get<string>("api:baseuri"));
            client.RequestFilter = req =>
            {
                // A new container per request holds only the ss-id cookie for the base address, so
                // each call runs under the caller's session.
                var cookieContainer = new CookieContainer();
                cookieContainer.Add(new Uri(Cache.Get<string>("api:baseuri")),
                    new Cookie("ss-id", sessionKey));
                req.CookieContainer = cookieContainer;
            };
            return client;
        }


    }
}
