/*
 * Tests for the Redis-backed parts of the API: channel subscription and publishing over HTTP, the
 * RedisGateway table mirror, the TorrozaService object cache and its minion notifications, the
 * MinionDispatcher queues, server events and HTTP subscribers. Most tests use a local Redis on the
 * default port both through the code under test and directly through the StackExchange.Redis
 * database in redis, and that second connection is how they check what was written. Channel and
 * key names get a GUID suffix, so leftovers from earlier runs can't satisfy an assertion. Quote is
 * a small change-tracked type used to exercise partial cache updates.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Norvitro.DataPlatform.API.Services;
using Norvitro.DataPlatform.API.Types;
using ServiceStack;
using ServiceStack.OrmLite;
using ServiceStack.Redis;
using StackExchange.Redis;
using Xunit;

namespace Norvitro.Tests
{
    /// <summary>A cached object with change tracking.</summary>
    public class Quote : TorrozaBaseType
    {
        /// <summary>
        /// Backing fields passed by ref to SetProperty, which writes the value and tracks it as
        /// changed until AcceptChanges, as the partial-update test relies on.
        /// </summary>
        string id, name;
        double price;
        public string Id { get { return id; } set { SetProperty(ref id, value); } }
        public string Name { get { return name; } set { SetProperty(ref name, value); } }
        public double Price { get { return price; } set { SetProperty(ref price, value); } }
    }

    [Collection("hosts")]
    public class ApiRedisTests
    {
        readonly ApiFixture api;
        /// <summary>
        /// xUnit creates a new instance for each test, so each test opens its own connection to
        /// Redis at localhost:6379.
        /// </summary>
        readonly IDatabase redis = ConnectionMultiplexer.Connect("localhost:6379").GetDatabase();

        public ApiRedisTests(ApiFixture api)
        {
            this.api = api;
        }

        /// <summary>
        /// Appends a GUID so keys and channels never clash across tests or runs.
        /// </summary>
        static string Unique(string name)
        {
            return name + Guid.NewGuid().ToString("N");
        }

        [Fact]
        public void SubscribeRecordsEachAddressOnceAndPublishReachesSubscribers()
        {
            string channel = Unique("quotes");
            var announced = new BlockingCollection<string>();
            var published = new BlockingCollection<string>();
            var subscriber = redis.Multiplexer.GetSubscriber();
            // Both subscriptions are made before any HTTP call because Redis pub/sub doesn't keep
            // messages for late subscribers.
            subscriber.Subscribe(RedisChannel.Literal("subscription"), (c, m) => announced.Add(m));
            subscriber.Subscribe(RedisChannel.Literal(channel), (c, m) => published.Add(m));

            var client = api.Client();
            // Subscribing twice from the same address and port must leave one entry in
            // subscribers:<channel>, recorded with the caller's IP.
            client.GetAsync("/subscribe/" + channel + "?port=9000").Result.EnsureSuccessStatusCode();
            client.GetAsync("/subscribe/" + channel + "?port=9000").Result.EnsureSuccessStatusCode();
            var entries = redis.ListRange("subscribers:" + channel);
            Assert.Single(entries);
            Assert.Contains("\"ip\":\"127.0.0.1\"", (string)entries[0]);
            string message;
            // The new channel is expected to be announced by name on the subscription channel.
            Assert.True(announced.TryTake(out message, 5000));
            Assert.Equal(channel, message);

            // The publish endpoint is expected to reply "1", matching the single subscriber
            // registered above, and the message arrives unchanged.
            Assert.Equal("1", client.GetStringAsync("/publishtest/" + channel + "?message=hi").Result);
            Assert.True(published.TryTake(out message, 5000));
            Assert.Equal("hi", message);
        }

        [Fact]
        public void GatewayCopiesTableRowsToRedisAndBack()
        {
            // Expects the gateway's database to hold a PlatformModule row with Id 1 named finance.
            var gateway = new RedisGateway();
            gateway.FromSql<PlatformModule>();
            // While IsEnabled is false the gateway reports no item even after FromSql, and setting
            // the flag makes the copied row visible.
            Assert.False(gateway.HasItem<PlatformModule>("1"));
            gateway.IsEnabled = true;
            Assert.True(gateway.HasItem<PlatformModule>("1"));
            Assert.Equal("Finance", gateway.GetItem<PlatformModule>("1").DisplayName);
            Assert.Equal("finance", gateway.GetItemField<PlatformModule>("1", "Name"));

            // ToSql then writes the changed item back to the table, where SingleById reads the new
            // DisplayName.
            gateway.PutItem(new PlatformModule { Id = 1, Name = "finance", DisplayName = "Markets and Finance" });
            gateway.ToSql<PlatformModule>(3);
            Assert.Equal("Markets and Finance", gateway.Db.SingleById<PlatformModule>(1).DisplayName);
        }

        [Fact]
        public void ObjectCacheUpdatesGetsDropsAndNotifiesMinions()
        {
            var service = new TorrozaService { RedisManager = new PooledRedisClientManager("localhost:6379") };
            var quote = new Quote { Id = Unique("Q"), Name = "Alpha", Price = 1.5 };
            string minionQueue = "minions:quote:" + Unique("m");
            // Registers a minion in the quote type's set; CacheUpdate is expected to push the
            // lowercased id onto minions:quote:<minion> for each member.
            redis.SetAdd("minions:quote", minionQueue.Substring("minions:quote:".Length));
            // UseRedisCache_GET is static and shared by every service, so it is switched back off
            // in finally for the other tests.
            TorrozaService.UseRedisCache_GET = true;
            try
            {
                service.CacheUpdate(quote);
                Assert.Equal("Alpha", service.CacheGet<Quote>(quote.Id).Name);
                Assert.Contains(quote.Id.ToLowerInvariant(), redis.ListRange(minionQueue).Select(v => (string)v));

                // After AcceptChanges only Price is marked as changed, so the partial update
                // (second argument true) must write Price alone and keep the Name written straight
                // into the hash at the lowercased URN key.
                quote.AcceptChanges();
                quote.Price = 2.25;
                redis.HashSet(quote.ToUrn().ToLowerInvariant(), "Name", "changed elsewhere");
                service.CacheUpdate(quote, true);
                var cached = service.CacheGet<Quote>(quote.Id);
                Assert.Equal(2.25, cached.Price);
                Assert.Equal("changed elsewhere", cached.Name);

                // After a drop, the get returns null rather than a stale object.
                service.CacheDrop<Quote>(quote.Id);
                Assert.Null(service.CacheGet<Quote>(quote.Id));
            }
            finally
            {
                TorrozaService.UseRedisCache_GET = false;
            }
            // CacheTouch stores the factory's result when the key is absent and otherwise returns
            // the existing value, so the later "seven" is ignored.
            Assert.Equal("five", service.CacheTouch("touched", TimeSpan.FromMinutes(1), () => "five"));
            Assert.Equal("five", service.CacheTouch("touched", TimeSpan.FromMinutes(1), "seven"));
        }

        [Fact]
        public void CacheCallsReturnWhenRedisIsDown()
        {
            // Nothing is expected to listen on port 1, so every Redis call fails; the cache calls
            // must still return, with update handing back the same instance, drop completing and
            // get yielding null.
            var service = new TorrozaService { RedisManager = new PooledRedisClientManager("localhost:1") };
            var quote = new Quote { Id = "down", Name = "Beta" };
            Assert.Same(quote, service.CacheUpdate(quote));
            service.CacheDrop<Quote>("down");
            Assert.Null(service.CacheGet<Quote>("down"));
        }

        [Fact]
        public void MinionsReceiveDispatchedMessages()
        {
            string channel = Unique("orders");
            // Registers m1 in minions:<channel>, where GetMinions and the dispatches look for
            // minions.
            redis.SetAdd("minions:" + channel, "m1");
            var dispatcher = new MinionDispatcher { RedisClientsManager = new PooledRedisClientManager("localhost:6379") };
            dispatcher.Init();
            try
            {
                Assert.Equal(new[] { "m1" }, dispatcher.GetMinions(channel));
                // An object is serialized to JSON and stored under minions:<channel>:msgs:<key>
                // with the key pushed onto the minion's queue, while DispatchId pushes the id
                // itself.
                dispatcher.Dispatch(channel, new { order = 7 });
                dispatcher.DispatchId(channel, "id-9");
                // Dispatching is asynchronous, so the test waits for both queue entries and for
                // the dispatcher's own queue to drain.
                Net.WaitFor(() => redis.ListLength("minions:" + channel + ":m1") == 2 && dispatcher.GetQueueCount() == 0);
                var queue = redis.ListRange("minions:" + channel + ":m1").Select(v => (string)v).ToList();
                Assert.Equal("{\"order\":7}", (string)redis.StringGet("minions:" + channel + ":msgs:" + queue[0]));
                Assert.Equal("id-9", queue[1]);
                // A request's ToString includes channel:<name>.
                Assert.Contains("channel:" + channel, new MinionDispatchRequest { channel = channel }.ToString());
            }
            finally
            {
                dispatcher.Dispose();
            }
            // After Dispose no worker takes messages, so the late dispatch stays in the
            // dispatcher's queue and the count stays at 1.
            Thread.Sleep(100);
            dispatcher.Dispatch(channel, "late");
            Thread.Sleep(300);
            Assert.Equal(1, dispatcher.GetQueueCount());
        }

        [Fact]
        public void ServerEventsClientReceivesNotifyChannel()
        {
            var client = api.Client();
            // ResponseHeadersRead returns as soon as the headers arrive and leaves the event
            // stream open to be read line by line.
            var response = client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/event-stream?channels=alerts"), HttpCompletionOption.ResponseHeadersRead).Result;
            var reader = new StreamReader(response.Content.ReadAsStreamAsync().Result);
            reader.ReadLine(); // the connect frame: the subscription is in place
            // The service is given the host's IServerEvents, so its notifications reach clients
            // connected to that host.
            var service = new TorrozaService { ServerEvents = api.Host.Container.Resolve<IServerEvents>() };
            service.NotifyChannel("alerts", new { level = "red" });
            string line;
            // Skips the other frame lines until the data line; a null line means the stream has
            // ended.
            do { line = reader.ReadLine(); } while (line != null && !line.StartsWith("data:"));
            Assert.StartsWith("data: cmd.NotifyPayload {\"channel\":\"alerts\"", line);
            Assert.Contains("\"level\":\"red\"", line);
            // Disposing the response closes the stream, so the host drops the connection.
            response.Dispose();
        }

        [Fact]
        public void HttpSubscriberPostsToItsAddress()
        {
            int port = Net.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/hook/");
            listener.Start();
            var bodies = new BlockingCollection<string>();
            new Thread(() =>
            {
                // Takes exactly three requests, one body each, then the thread ends.
                for (int i = 0; i < 3; i++)
                {
                    var context = listener.GetContext();
                    bodies.Add(new StreamReader(context.Request.InputStream).ReadToEnd());
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            try
            {
                var subscriber = new HttpSubscriber { ip = "localhost", port = port.ToString(), path = "hook/" };
                subscriber.Send("quote changed");
                string body;
                Assert.True(bodies.TryTake(out body, 5000));
                // The first send is expected to deliver a greeting body before the message itself,
                // so two sends produce three requests.
                Assert.Equal("hello world", body);
                Assert.True(bodies.TryTake(out body, 5000));
                Assert.Equal("quote changed", body);
                // Objects are sent as JSON.
                subscriber.Send(new { id = 3 });
                Assert.True(bodies.TryTake(out body, 5000));
                Assert.Equal("{\"id\":3}", body);

                // Sends to a port with no listener must not throw; the sleep gives any background
                // attempts time to fail before the test ends.
                var unreachable = new HttpSubscriber { ip = "localhost", port = Net.FreePort().ToString(), path = "none/" };
                unreachable.Send("lost");
                unreachable.Send(new { id = 4 });
                Thread.Sleep(1000);
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
