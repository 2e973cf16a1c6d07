/*
 * Exercises the data services of the shared ApiFixture host, mostly over HTTP through anonymous or
 * signed-in clients, and partly by calling service classes or the fixture's SQLite connection
 * directly. Get and PostJson block on HttpClient and convert bodies with ServiceStack.Text, so
 * every test runs synchronously. One database is shared by the whole collection, so tests that
 * count rows either rely on the seeded lists or tag their own rows with a fresh value and filter
 * on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Norvitro.DataPlatform.API.Services;
using Norvitro.DataPlatform.API.Types;
using ServiceStack;
using ServiceStack.Data;
using ServiceStack.OrmLite;
using ServiceStack.Text;
using Xunit;

namespace Norvitro.Tests
{
    /// <summary>
    /// Joining the "hosts" collection gives this class the one ApiFixture instance. The collection
    /// definition also makes its tests run one after another rather than in parallel.
    /// </summary>
    [Collection("hosts")]
    public class ApiDatabaseTests
    {
        readonly ApiFixture api;

        public ApiDatabaseTests(ApiFixture api)
        {
            this.api = api;
        }

        /// <summary>
        /// Any non-2xx answer fails the test, with the URL and status in the message. Otherwise the
        /// body is read as JSON into T.
        /// </summary>
        static T Get<T>(HttpClient client, string url)
        {
            var response = client.GetAsync(url).Result;
            Assert.True(response.IsSuccessStatusCode, url + " gave " + response.StatusCode);
            return JsonSerializer.DeserializeFromString<T>(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// The raw response is returned, so each caller decides whether to check its status or read
        /// its body.
        /// </summary>
        static HttpResponseMessage PostJson(HttpClient client, string url, object body)
        {
            return client.PostAsync(url, new StringContent(JsonSerializer.SerializeToString(body), Encoding.UTF8, "application/json")).Result;
        }

        [Fact]
        public void RefusedWithoutSessionOrRoleAndPlatformListsAreSeeded()
        {
            // With no sign-in the deploy call is expected to give 401. Guest is signed in but
            // lacks the torroza role the fixture gives admin, so it gets 403.
            Assert.Equal(HttpStatusCode.Unauthorized, api.Client().GetAsync("/api/deploy?types=platform&action=create").Result.StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, api.Client("guest", "guest").GetAsync("/api/deploy?types=platform&action=create").Result.StatusCode);

            var client = api.Client();
            // These counts are what the seeding done by the fixture's deploy is expected to
            // produce. Rows added to these tables elsewhere would break them.
            Assert.Equal(6, Get<List<PlatformComponent>>(client, "/api/platform/components").Count);
            Assert.Contains(Get<List<PlatformModule>>(client, "/api/platform/modules"), m => m.Name == "finance");
            // Names are sorted here, so the assert holds whatever order the service returns the
            // scopes of module 2 in.
            Assert.Equal(new[] { "forecasts", "observations" }, Get<List<PlatformScope>>(client, "/api/platform/scopes?ModuleId=2").Select(s => s.Name).OrderBy(n => n));
            Assert.Equal(6, Get<List<ActivityLogLevel>>(client, "/api/activity/levels").Count);
        }

        [Fact]
        public void HelpEntriesAreSavedFoundByWildcardsAndDeleted()
        {
            var client = api.Client();
            // The save is expected to answer with the stored entry, its Id filled in by the
            // database because none was sent.
            var saved = JsonSerializer.DeserializeFromString<HelpEntry>(PostJson(client, "/api/help/save", new SaveHelpEntryRequest { HelpEntry = new HelpEntry { ItemId = "quotes-help", ItemTitle = "Quotes", Text = "How quotes refresh", DisplayOrder = 1 } }).Content.ReadAsStringAsync().Result);
            Assert.True(saved.Id > 0);
            Assert.Single(Get<List<HelpEntry>>(client, "/api/help/quotes-help"));
            // Wildcards are escaped into the path segment. Together these lookups expect * to
            // match any run of characters at the end, the start or both ends. "*refresh*" can only
            // match the Text "How quotes refresh", never the ItemId.
            Assert.Single(Get<List<HelpEntry>>(client, "/api/help/" + Uri.EscapeDataString("*refresh*")));
            Assert.Single(Get<List<HelpEntry>>(client, "/api/help/" + Uri.EscapeDataString("quotes*")));
            Assert.Single(Get<List<HelpEntry>>(client, "/api/help/" + Uri.EscapeDataString("*-help")));
            Assert.Empty(Get<List<HelpEntry>>(client, "/api/help/other"));

            // The cast narrows saved.Id to the int the delete request takes. A successful delete
            // is expected to answer 204 No Content.
            Assert.Equal(HttpStatusCode.NoContent, PostJson(client, "/api/help/delete", new DeleteHelpEntryRequest { Id = (int)saved.Id }).StatusCode);
            Assert.Empty(Get<List<HelpEntry>>(client, "/api/help/quotes-help"));

            // An entry sent with an explicit Id of 500 is expected to keep it instead of getting a
            // generated one.
            PostJson(client, "/api/help/save", new SaveHelpEntryRequest { HelpEntry = new HelpEntry { Id = 500, ItemId = "explicit-id", ItemTitle = "Explicit", Text = "Given id" } }).EnsureSuccessStatusCode();
            Assert.Equal(500, Get<List<HelpEntry>>(client, "/api/help/explicit-id").Single().Id);
        }

        [Fact]
        public void ActivitiesAreListedCountedReadDismissedAndDeleted()
        {
            // A fresh item value tags these three entries. Every query below filters with
            // keyword=item, so rows from other tests never enter the counts.
            string item = "item" + Guid.NewGuid().ToString("N");
            // Entries go in through the service object directly, not over HTTP, with levels 2 and
            // 4 spread over two modules.
            new ActivityLogService().PostActivity(new List<ActivityLogEntry>
            {
                new ActivityLogEntry { ModuleId = 1, ScopeId = 1, ItemId = item, ActivityLevelId = 2, Message = "feed disk full" },
                new ActivityLogEntry { ModuleId = 1, ScopeId = 2, ItemId = item, ActivityLevelId = 4, Message = "feed restarted" },
                new ActivityLogEntry { ModuleId = 2, ScopeId = 5, ItemId = item, ActivityLevelId = 4, Message = "forecast loaded" },
            });
            var admin = api.Client("admin", "secret");
            string byItem = "keyword=" + item;

            // Two of the three entries are in module 1, which the finance path is expected to
            // select. Adding securities narrows the result to the single ScopeId 1 entry.
            Assert.Equal(2, Get<List<ActivityLogEntry>>(admin, "/api/activity/logs/finance?" + byItem).Count);
            var securities = Get<List<ActivityLogEntry>>(admin, "/api/activity/logs/finance/securities?" + byItem);
            Assert.Equal("feed disk full", securities.Single().Message);
            // The keyword pattern f*disk* is expected to match only the "feed disk full" message.
            Assert.Single(Get<List<ActivityLogEntry>>(admin, "/api/activity/logs?keyword=" + Uri.EscapeDataString("f*disk*")));
            // level=4 alone is expected to return all 3 entries, the level-2 one included.
            // levelMatch=true keeps only the 2 entries whose level is exactly 4.
            Assert.Equal(3, Get<List<ActivityLogEntry>>(admin, "/api/activity/logs?level=4&" + byItem).Count);
            Assert.Equal(2, Get<List<ActivityLogEntry>>(admin, "/api/activity/logs?level=4&levelMatch=true&" + byItem).Count);

            // Counts come back as tuples of level id, level name and count. This item has one
            // level-2 entry in module 1, named "error".
            var counts = Get<List<Tuple<int, string, long>>>(admin, "/api/activity/count/1?" + byItem);
            Assert.Contains(counts, c => c.Item1 == 2 && c.Item2 == "error" && c.Item3 == 1);

            long id = securities.Single().Id;
            // Reading an entry answers with the ids it marked. Afterwards the default listing of
            // module 1 drops it (1 of 2 left), and includeRead=true brings it back with IsRead
            // set.
            Assert.Equal(new List<long> { id }, Get<List<long>>(admin, "/api/activity/read/" + id));
            Assert.Single(Get<List<ActivityLogEntry>>(admin, "/api/activity/logs/1?" + byItem));
            Assert.True(Get<List<ActivityLogEntry>>(admin, "/api/activity/logs/1?includeRead=true&" + byItem).Single(a => a.Id == id).IsRead);

            // Dismissing is expected to record the signed-in user in DismissedBy. The entry then
            // only shows when both includeRead and includeDismissed are given.
            Get<List<long>>(admin, "/api/activity/dismiss/" + id);
            var dismissed = Get<List<ActivityLogEntry>>(admin, "/api/activity/logs/1?includeRead=true&includeDismissed=true&" + byItem).Single(a => a.Id == id);
            Assert.Equal("admin", dismissed.DismissedBy);

            // Delete answers with the number of rows removed. With one entry gone, even the widest
            // listing finds 2 of the original 3.
            Assert.Equal(1, Get<long>(admin, "/api/activity/delete/" + id));
            Assert.Equal(2, Get<List<ActivityLogEntry>>(admin, "/api/activity/logs?includeRead=true&includeDismissed=true&" + byItem).Count);
        }

        [Fact]
        public void BlacklistIsCheckedAndListedForThePermission()
        {
            // The blacklist row is written straight into the host's database, since no endpoint
            // used here adds one.
            using (var db = api.Host.Container.Resolve<IDbConnectionFactory>().OpenDbConnection())
                db.Insert(new BlacklistInfo { ip = "192.0.2.7", path = "/blocked" });
            var client = api.Client();
            // The check is expected to match the listed ip alone, or another ip whose path
            // matches. The same other ip without the path gives false.
            Assert.True(Get<bool>(client, "/api/blacklist/check?ip=192.0.2.7"));
            Assert.True(Get<bool>(client, "/api/blacklist/check?ip=192.0.2.8&path=/blocked"));
            Assert.False(Get<bool>(client, "/api/blacklist/check?ip=192.0.2.8"));
            Assert.Equal(HttpStatusCode.Forbidden, api.Client("guest", "guest").GetAsync("/api/blacklist").Result.StatusCode);
            Assert.Contains(Get<List<BlacklistInfo>>(api.Client("admin", "secret"), "/api/blacklist"), b => b.path == "/blocked");
        }

        [Fact]
        public void SessionsAreStoredReloadedReloggedAndLoggedOut()
        {
            // Cookies are off on this client, so the raw Set-Cookie headers stay readable. A
            // credentials sign-in is expected to send ss-id and ss-pid as two separate headers, in
            // that order, which is how ListenerResponse.SetCookie writes them.
            var signIn = new HttpClient(new HttpClientHandler { UseCookies = false }).PostAsync(api.BaseUrl + "/auth/credentials", new FormUrlEncodedContent(new Dictionary<string, string> { { "UserName", "admin" }, { "Password", "secret" } })).Result;
            Assert.Equal(new[] { "ss-id", "ss-pid" }, signIn.Headers.GetValues("Set-Cookie").Select(c => c.Split('=')[0]));

            var jar = new CookieContainer();
            // Signing in through a jar the test owns lets it read the two session ids the host
            // set.
            var admin = api.Client("admin", "secret", jar);
            var cookies = jar.GetCookies(new Uri(api.BaseUrl));
            string pid = cookies["ss-pid"].Value, id = cookies["ss-id"].Value;

            Assert.Equal(HttpStatusCode.NoContent, admin.GetAsync("/api/auth/reload").Result.StatusCode);
            // LogMeIn with the permanent id and a new session id is expected to restore the admin
            // session and leave an auth history row for admin.
            var relogged = new SessionServices().LogMeIn(pid, "replacement" + id);
            Assert.Equal("admin", relogged.UserName);
            using (var db = api.Host.Container.Resolve<IDbConnectionFactory>().OpenDbConnection())
                Assert.Contains(db.Select<TorrozaAuthHistory>(), h => h.UserName == "admin");

            // Logout is expected to answer 302 to "/". After it, the permanent id no longer logs
            // in and the old cookies get 401.
            var logout = admin.GetAsync("/api/logout").Result;
            Assert.Equal(HttpStatusCode.Found, logout.StatusCode);
            Assert.Equal("/", logout.Headers.Location.OriginalString);
            Assert.Null(new SessionServices().LogMeIn(pid));
            Assert.Equal(HttpStatusCode.Unauthorized, admin.GetAsync("/api/deploy").Result.StatusCode);

            // After a new sign-in through the same jar, Reload is expected to list a stored
            // session under the ss-id read before the logout.
            api.Client("admin", "secret", jar);
            Assert.Contains(new SessionServices().Reload(), s => s.Id == id);
        }

        [Fact]
        public void ServiceDatabaseHelpersReadRows()
        {
            // HelpService is made without the host, yet its Db is expected to be an open
            // connection.
            var service = new HelpService();
            Assert.Equal(System.Data.ConnectionState.Open, service.Db.State);
            // A bare bracketed table name is expected to read all 8 module rows. Delete and insert
            // statements, even with a tab in place of the space, are expected to return nothing
            // and leave the count at 8.
            Assert.Equal(8, service.Db.FromSql("[PLATFORM_MODULE]").Count);
            Assert.Equal("finance", service.Db.FromSql("select Name from PLATFORM_MODULE where Id = 1").Single()["Name"]);
            Assert.Empty(service.Db.FromSql("delete from PLATFORM_MODULE"));
            Assert.Empty(service.Db.FromSql("delete\tfrom PLATFORM_MODULE"));
            Assert.Empty(service.Db.FromSql("insert into PLATFORM_MODULE (Name) values ('x')"));
            Assert.Equal(8, service.Db.FromSql("[PLATFORM_MODULE]").Count);
        }
    }
}
