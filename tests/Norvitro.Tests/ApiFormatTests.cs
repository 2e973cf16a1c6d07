/*
 * Checks how the host renders answers (Atom feeds, JSON, attachment downloads, the operations
 * summary) and the helpers that pages and services build on. Some tests go over HTTP through the
 * shared fixture; others call the formatter, pages and helpers directly with FakeRequest objects.
 * Atom text is parsed only after a leading byte order mark is trimmed, because XDocument.Parse
 * rejects any character before the root element.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Xml.Linq;
using Norvitro.DataPlatform.API.Browse;
using Norvitro.DataPlatform.API.CustomFormats.Syndication;
using Norvitro.DataPlatform.API.Razor;
using Norvitro.DataPlatform.API.Services;
using Norvitro.DataPlatform.API.Types;
using ServiceStack;
using ServiceStack.Data;
using ServiceStack.Logging;
using ServiceStack.OrmLite;
using ServiceStack.Text;
using Xunit;

namespace Norvitro.Tests
{
    /// <summary>
    /// This routed paged request gives BuildPaginationLinks a route, /api/items, to put page
    /// numbers on.
    /// </summary>
    [Route("/api/items")]
    public class ItemsRequest : PagedRequestBase { }

    /// <summary>A page, with Word open to the tests.</summary>
    public class TestPage : TorrozaViewPage
    {
        public string Translate(string code, string lang = "", string def = "") { return Word(code, lang, def); }
    }

    [Collection("hosts")]
    public class ApiFormatTests
    {
        /// <summary>
        /// Every Atom element name below is qualified with this namespace, or Descendants and
        /// Element would find nothing.
        /// </summary>
        static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        readonly ApiFixture api;

        public ApiFormatTests(ApiFixture api)
        {
            this.api = api;
        }

        [Fact]
        public void BrowseAnswersSectionEntriesInAtomAndAnEmptyListInJson()
        {
            var client = api.Client();
            // The .atom extension is expected to select the Atom format. With SelectType naming
            // two sections, two entries come back, titled Finance then Tickers.
            var atom = client.GetAsync("/api/browse.atom?SelectType=market,ticker").Result;
            Assert.Equal("application/atom+xml", atom.Content.Headers.ContentType.MediaType);
            var titles = XDocument.Parse(atom.Content.ReadAsStringAsync().Result.TrimStart('\uFEFF')).Descendants(Atom + "entry").Select(e => e.Element(Atom + "title").Value);
            Assert.Equal(new[] { "Finance", "Tickers" }, titles);
            var all = XDocument.Parse(client.GetStringAsync("/api/browse?format=atom").Result.TrimStart('\uFEFF'));
            // format=atom with no filter is expected to list all 4 sections, while the plain JSON
            // request answers an empty array.
            Assert.Equal(4, all.Descendants(Atom + "entry").Count());
            Assert.Equal("[]", client.GetStringAsync("/api/browse").Result);

            // format=torroza is expected to send that same empty JSON as an attachment named after
            // the request type.
            var torroza = client.GetAsync("/api/browse?format=torroza").Result;
            Assert.Equal("BrowseApiRequest.json", torroza.Content.Headers.ContentDisposition.FileName);
            Assert.Equal("[]", torroza.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void DefaultResponseBecomesAFeedWithItsLinksAndPaging()
        {
            var response = new DefaultResponse { Title = "Quotes", Links = new List<RelationLink> { new RelationLink { url = "/api/quotes", title = "All quotes", relation = "related" } } };
            // The response reports 250 results with 100 on this page, so a next link is expected
            // and totalResults should read 250.
            response.AddPaging(250, 0, 100);
            response.metadata.OpenSearch.itemsThisPage = 100;
            // The related link is expected to come back absolute with .atom added to its path,
            // whatever query the request URL carries.
            var request = new FakeRequest(api.BaseUrl + "/api/quotes?x=1") { Dto = new BrowseApiRequest() };
            var stream = new MemoryStream();
            AtomFormatter.SerializeToStream(request, response, stream);
            var feed = XDocument.Parse(System.Text.Encoding.UTF8.GetString(stream.ToArray()).TrimStart('\uFEFF'));
            Assert.Contains(feed.Root.Elements(Atom + "link"), l => (string)l.Attribute("rel") == "related" && (string)l.Attribute("href") == api.BaseUrl + "/api/quotes.atom");
            Assert.Contains(feed.Root.Elements(Atom + "link"), l => (string)l.Attribute("rel") == "next");
            Assert.Equal("250", feed.Root.Element(XName.Get("totalResults", AtomFormatter.OpenSearchNamespace)).Value);
            stream = new MemoryStream();
            // For a request with no query, the next link is expected to be s=1&c=100 on the same
            // path.
            AtomFormatter.SerializeToStream(new FakeRequest(api.BaseUrl + "/api/quotes") { Dto = new BrowseApiRequest() }, response, stream);
            Assert.Contains(XDocument.Parse(System.Text.Encoding.UTF8.GetString(stream.ToArray()).TrimStart('\uFEFF')).Root.Elements(Atom + "link"),
                l => (string)l.Attribute("rel") == "next" && (string)l.Attribute("href") == api.BaseUrl + "/api/quotes?s=1&c=100");
            // After a JSON round trip, metadata.Version is expected to come back as 100.
            Assert.Equal(100, JsonSerializer.DeserializeFromString<DefaultResponse>(JsonSerializer.SerializeToString(response)).metadata.Version);
        }

        [Fact]
        public void RequestsListTheHostsOperationsAndVersionNamesTheProgram()
        {
            var client = api.Client();
            // /requests is expected to list each service as a scope with its methods and their
            // parameters, including HelpService's HelpEntryRequest with a Keyword parameter.
            var summary = JsonSerializer.DeserializeFromString<RequestSummary>(client.GetStringAsync("/requests").Result);
            var help = summary.scopes.Single(s => s.name == "HelpService");
            Assert.Contains(help.methods, m => m.name == "HelpEntryRequest" && m.parameters.Any(p => p.name == "Keyword"));
            var version = JsonSerializer.DeserializeFromString<Dictionary<string, string>>(client.GetStringAsync("/api/version").Result);
            // The expected name comes from the same entry-assembly call, so the assert holds under
            // whatever process runs the tests.
            Assert.Equal(System.Reflection.Assembly.GetEntryAssembly().GetName().Name, version["name"]);
        }

        [Fact]
        public void PageChecksTheLoginAndTranslatesWords()
        {
            // A unique RecallCode keeps this row apart from any other, and the last row read back
            // is expected to be the one just inserted.
            using (var db = api.Host.Container.Resolve<IDbConnectionFactory>().OpenDbConnection())
                db.Insert(new Translation { RecallCode = "hello" + Guid.NewGuid().ToString("N"), Value_EN = "Hello", Value_FR = "Bonjour" });
            string code;
            using (var db = api.Host.Container.Resolve<IDbConnectionFactory>().OpenDbConnection())
                code = db.Select<Translation>().Last().RecallCode;

            // The page gets a request carrying no session cookies. Its Response is that request's
            // FakeResponse, so redirects and cookies can be read back from it.
            var signedOut = new TestPage { Request = new FakeRequest(api.BaseUrl + "/private") };
            signedOut.Response = signedOut.Request.Response;
            // Signed out, LoginCheck is expected to redirect to the given URL. Word still
            // translates for "fr".
            signedOut.LoginCheck("/login");
            Assert.Equal("/login", ((FakeResponse)signedOut.Response).RedirectedTo);
            Assert.Equal("Bonjour", signedOut.Translate(code, "fr"));
            // With no language given, the default text is expected back instead of the English
            // value. The page is also expected to set a display_lang cookie of "en".
            Assert.Equal("fallback", signedOut.Translate(code, "", "fallback"));
            Assert.Equal("en", ((FakeResponse)signedOut.Response).Cookies["display_lang"]);

            var cookies = new CookieContainer();
            api.Client("admin", "secret", cookies);
            var jar = cookies.GetCookies(new Uri(api.BaseUrl));
            // Passing the ss-id and ss-pid the host gave admin makes the page signed in, so no
            // redirect is expected.
            var signedIn = new TestPage { Request = new FakeRequest(api.BaseUrl + "/private", jar["ss-id"], jar["ss-pid"]) };
            signedIn.Response = signedIn.Request.Response;
            signedIn.LoginCheck("/login");
            Assert.Null(((FakeResponse)signedIn.Response).RedirectedTo);

            // A new ss-id with the old ss-pid stands for a returning browser. LoginCheck is
            // expected to restore the login from the permanent id, and each check records a page
            // track row with path, user and session.
            var returning = new TestPage { Request = new FakeRequest(api.BaseUrl + "/again", new Cookie("ss-id", "new-browser-session"), jar["ss-pid"]) };
            returning.Response = returning.Request.Response;
            returning.LoginCheck("/login");
            Assert.Null(((FakeResponse)returning.Response).RedirectedTo);
            using (var db = api.Host.Container.Resolve<IDbConnectionFactory>().OpenDbConnection())
            {
                var tracks = db.Select<TorrozaAuthPageTrack>();
                Assert.Contains(tracks, t => t.PathInfo == "/private" && t.UserName == "admin");
                Assert.Contains(tracks, t => t.PathInfo == "/again" && t.SessionId == "new-browser-session");
            }
        }

        [Fact]
        public void ServiceHelpersBuildSqlTablesAndLinks()
        {
            // The service is built by hand with only a logger, outside the host.
            var service = new TorrozaService { GenericServiceLog = LogManager.GetLogger(typeof(TorrozaService)) };
            // Listed fields are expected to be quoted, and a function call is kept and aliased to
            // its field. A list containing ";" gives an empty string.
            Assert.Equal("\"ID\",ABS(\"PRICE\") AS PRICE", service.SelectSpecificFields("SELECT \"ID\" FROM T", "ID,ABS(PRICE)"));
            // A function name other than ABS is expected to pass through as written, so dropping
            // the X makes the result equal the ABS case.
            Assert.Equal("\"ID\",ABS(\"PRICE\") AS PRICE", service.SelectSpecificFields("SELECT \"ID\" FROM T", "ID,XABS(PRICE)").Replace("X", ""));
            // SelectAbsoluteFields is expected to wrap only the named field in ABS and keep the
            // FROM clause.
            Assert.Equal("\"ID\",ABS(\"PRICE\") AS PRICE FROM T", service.SelectAbsoluteFields("SELECT \"ID\",\"PRICE\" FROM T", "PRICE"));
            Assert.Equal("", service.SelectSpecificFields("SELECT \"ID\" FROM T", "ID; DROP"));

            // The table is expected to be named after the type, with upper-case column names.
            // Adding rows to a table without columns throws an ArgumentException.
            var table = service.ToDataTable(typeof(TimezoneGeography));
            service.AddRowsToDataTable(table, new List<TimezoneGeography> { new TimezoneGeography { Id = 1, TimezoneNameOlson = "Europe/Paris" } });
            Assert.Equal("TimezoneGeography", table.TableName);
            Assert.Equal("Europe/Paris", table.Rows[0]["TIMEZONENAMEOLSON"]);
            Assert.ThrowsAny<ArgumentException>(() => service.AddRowsToDataTable(new System.Data.DataTable(), new List<TimezoneGeography> { new TimezoneGeography { Id = 1 } }));
            // BulkInsert is expected to report false in this setup. The bulk table below is
            // created, emptied and dropped, with TableExists checking both ends.
            Assert.False(service.BulkInsert(typeof(TimezoneGeography), new List<TimezoneGeography> { new TimezoneGeography { Id = 2 } }, "TimezoneGeography"));
            string bulk = service.CreateBulkTableFromDataTable(typeof(TimezoneGeography));
            Assert.True(service.Db.TableExists(bulk));
            service.TruncateTable(bulk);
            service.DropBulkTableFromDataTable(bulk);
            Assert.False(service.Db.TableExists(bulk));
            Assert.NotNull(TorrozaService.TorrozaResolve<IDbConnectionFactory>());
            // Resolving by name with true is expected to give a new HelpService on every call.
            var help = TorrozaService.TorrozaResolve<HelpService>("help", true);
            Assert.NotNull(help);
            Assert.NotSame(help, TorrozaService.TorrozaResolve<HelpService>("help", true));

            // For page 1 of 5, the links are expected to read 1, 2, 3, a gap, 5 and Next. Next
            // points at page 2 on the request's route under the base URL.
            var page = new PagedResult<int>(new List<int>()) { PageNumber = 1, LastPage = 5 };
            var links = page.BuildPaginationLinks(new ItemsRequest());
            Assert.Equal(new[] { "1", "2", "3", "...", "5", "Next" }, links.Select(l => l.Item1));
            Assert.Equal(api.BaseUrl + "/api/items?Page=2", links.Last().Item2);
        }

        [Fact]
        public void PayloadAndTextHelpersKeepTheirRules()
        {
            // "a=1,b=x" is read as comma-separated pairs, and a dotted key reaches into a child
            // expando. TryInt gives null when the value is not a number.
            var expando = TorrozaExpando.Create("a=1,b=x");
            expando.Add("child", TorrozaExpando.Create("n", (object)"5"));
            Assert.Equal(1, expando.TryInt("a"));
            Assert.Equal("5", expando.Try("child.n"));
            Assert.Null(expando.TryInt("b"));

            // AcceptChanges starts tracking afresh. Setting Price twice to the same value lists it
            // only once.
            var quote = new Quote { Id = "1" };
            quote.AcceptChanges();
            quote.Price = 3;
            quote.Price = 3;
            Assert.Equal(new[] { "Price" }, quote.ChangedProperties);

            // A missing field reads as an empty string. A list of strings comes back with each
            // value quoted and comma-joined.
            var payload = VizPayload.Build(new { id = 7, name = "x" });
            Assert.Equal("7", payload.GetField("id"));
            Assert.Equal("", payload.GetField("missing"));
            Assert.Equal("\"a\",\"b\"", VizPayload.Build(new { tags = (IList<string>)new List<string> { "a", "b" } }).GetField("tags"));

            // Removing the URL is expected to also remove one of the spaces around it.
            Assert.Equal("see now", Norvitro.DataPlatform.API.Types.Utils.RemoveURL("see http://x.example now"));
            Assert.True(Norvitro.DataPlatform.API.Types.Utils.HasArabicCharacters("سلام"));
            var today = Norvitro.DataPlatform.API.Types.Utils.GetTimeInterval("today");
            // The "today" interval's Key is expected to be the current UTC date at midnight, in
            // the culture's default date format.
            Assert.Equal(DateTime.UtcNow.Date.ToString(), today.Key);
            // Control characters and a lone surrogate are expected to be dropped, while a valid
            // surrogate pair such as an emoji is kept.
            Assert.Equal("ab", XmlHelper.CleanInvalidXmlChars("a\u0001b"));
            Assert.Equal("a\U0001F600b", XmlHelper.CleanInvalidXmlChars("a\U0001F600b\uD800"));
        }
    }
}
