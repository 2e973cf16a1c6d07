/*
 * Tests for the core data-platform library: the Scheduler running plugin processors, the
 * ActivityLogger, ServiceStackRepo's Redis publishing and alarms, the monitoring value types and
 * several extension methods. Each database test gets a new file under the temp folder from
 * NewDatabase and reads the results back with Dapper queries. Logging is redirected to CaptureLog,
 * and the Scheduler test edits the process's own configuration file, so both are restored in
 * finally blocks because they are global to the process. The Redis tests expect a server on
 * localhost:6379.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.Threading;
using System.Xml.Linq;
using Dapper;
using Norvitro.DataPlatform.Core.DataProcessing;
using Norvitro.DataPlatform.Core;
using Norvitro.DataPlatform.Core.Extensions;
using Norvitro.DataPlatform.Core.Monitoring;
using Norvitro.DataPlatform.Core.Monitoring.Types;
using Norvitro.DataPlatform.Core.Utils;
using ServiceStack.Logging;
using ServiceStack.Redis;
using StackExchange.Redis;
using TorrozaTestPlugin;
using Xunit;

namespace Norvitro.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// Returns a connection string for a file that doesn't exist yet, named by a GUID, so tests
        /// never share rows.
        /// </summary>
        static string NewDatabase()
        {
            return "Data Source=" + Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
        }

        /// <summary>Captures what the library logs.</summary>
        class CaptureLog : ILogFactory, ILog
        {
            /// <summary>
            /// GetLogger always returns this object, so messages from every type land in one
            /// thread-safe queue; the overloads that take an exception append its message.
            /// </summary>
            public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
            public ILog GetLogger(string typeName) { return this; }
            public ILog GetLogger(Type type) { return this; }
            public void Info(object message) { Lines.Enqueue(message.ToString()); }
            public void InfoFormat(string format, params object[] args) { Lines.Enqueue(string.Format(format, args)); }
            public void Warn(object message) { Lines.Enqueue(message.ToString()); }
            public void Error(object message) { Lines.Enqueue(message.ToString()); }
            public void Error(object message, Exception exception) { Lines.Enqueue(message + " " + exception.Message); }
            public void ErrorFormat(string format, params object[] args) { Lines.Enqueue(string.Format(format, args)); }
            public void Warn(object message, Exception exception) { Lines.Enqueue(message + " " + exception.Message); }
            public void WarnFormat(string format, params object[] args) { Lines.Enqueue(string.Format(format, args)); }
            public void Fatal(object message, Exception exception) { Lines.Enqueue(message + " " + exception.Message); }
        }

        [Fact]
        public void SchedulerRunsActivePluginsReportsEachRunAndStops()
        {
            var log = new CaptureLog();
            LogManager.LogFactory = log;
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            try
            {
                // A Scheduler started without a Default connection string must log an
                // initialization failure that names the missing string.
                var missing = new Scheduler();
                missing.Start();
                Net.WaitFor(() => log.Lines.Any(l => l.StartsWith("Failed to initialize")), 10000);
                missing.Stop();
                Assert.Contains(log.Lines, l => l.Contains("missing \"Default\" connection string"));

                string connection = NewDatabase();
                // Adding the string to the exe config and refreshing the section lets
                // ConfigurationManager see it without a restart.
                config.ConnectionStrings.ConnectionStrings.Add(new ConnectionStringSettings("Default", connection));
                config.Save();
                ConfigurationManager.RefreshSection("connectionStrings");

                var scheduler = new Scheduler();
                // Plugins are chosen by full type name, and each test processor covers one case:
                // repeated runs, an error, an inactive plugin and a run that blocks.
                scheduler.Start(new List<string> { typeof(CountingProcessor).FullName, typeof(ThrowingProcessor).FullName, typeof(InactiveProcessor).FullName, typeof(SlowProcessor).FullName });
                Net.WaitFor(() => CountingProcessor.Runs >= 2, 10000);
                Assert.True(SlowProcessor.Started.WaitOne(10000));
                var watch = Stopwatch.StartNew();
                // Stop is timed while SlowProcessor is still blocked; the 9 to 15 second range
                // expects Stop to wait for the run for a bounded time and then return.
                scheduler.Stop();
                Assert.InRange(watch.ElapsedMilliseconds, 9000, 15000);
                SlowProcessor.Release.Set();
                // After Stop no run may start, so the count must hold for the next 1.5 seconds.
                int runs = CountingProcessor.Runs;
                Thread.Sleep(1500);
                Assert.Equal(runs, CountingProcessor.Runs);
                // The inactive plugin never runs, so nothing about it is logged.
                Assert.DoesNotContain(log.Lines, l => l.Contains("InactiveProcessor"));

                using (var db = new ServiceStackRepo(connection).Db)
                {
                    var rows = db.Query<MonitorTaskStatus>("SELECT * FROM MonitorTaskStatus").ToList();
                    // Each run writes a status row: the counting plugin reports 3 successes as "3
                    // / 3", and the throwing one a single error with its message.
                    Assert.Contains(rows, r => r.SuccessCount == 3 && r.CurrentProgress == "3 / 3" && !r.HadErrors);
                    Assert.Contains(rows, r => r.HadErrors && r.ErrorCount == 1 && r.Messages == "feed unavailable");
                }
            }
            finally
            {
                config.ConnectionStrings.ConnectionStrings.Remove("Default");
                config.Save();
                ConfigurationManager.RefreshSection("connectionStrings");
                LogManager.LogFactory = new NullLogFactory();
            }
        }

        [Fact]
        public void ActivityLoggerWritesAtOnceQueuedAndTaskStatuses()
        {
            string connection = NewDatabase();
            var logger = new ActivityLogger(connection);
            // Log writes at once, and the code 12-34-56-78 is stored as MonitorId 12345678.
            logger.Log(new MonitorId { code = "12-34-56-78" }, ActivityLevelTypes.error, "failed", "tag", 1, 50);
            // LogQ only queues the entry; the row appears later, and the test expects it to be
            // flagged IsIgnored.
            logger.LogQ(12345678, ActivityLevelTypes.info, "queued", "tag", 2, 100);

            var status = new MonitorTaskStatus { StartTime = DateTime.Now, SuccessCount = 1 };
            logger.TaskStatus(status);
            status.SuccessCount = 5;
            // The second call, with true, updates the row found by status.Id, so its count becomes
            // 5.
            logger.TaskStatus(status, true);

            using (var db = new ServiceStackRepo(connection).Db)
            {
                var first = db.Query<MonitorActivity>("SELECT * FROM MonitorActivity").Single();
                Assert.Equal(12345678, first.MonitorId);
                Assert.Equal("error", first.LevelTypeName);
                Assert.False(first.IsIgnored);
                Net.WaitFor(() => db.ExecuteScalar<long>("SELECT COUNT(*) FROM MonitorActivity") == 2, 10000);
                Assert.True(db.Query<MonitorActivity>("SELECT * FROM MonitorActivity WHERE Message = 'queued'").Single().IsIgnored);
                Assert.Equal(5, db.Query<MonitorTaskStatus>("SELECT * FROM MonitorTaskStatus").Single(r => r.Id == status.Id).SuccessCount);

                // Four threads queue 2,500 entries each, and all 10,000 must be written, so
                // concurrent LogQ calls must not lose entries.
                var threads = Enumerable.Range(0, 4).Select(t => new Thread(() => { for (int i = 0; i < 2500; i++) logger.LogQ(1, ActivityLevelTypes.info, "many", "tag", i, 0); })).ToList();
                threads.ForEach(t => t.Start());
                threads.ForEach(t => t.Join());
                Net.WaitFor(() => db.ExecuteScalar<long>("SELECT COUNT(*) FROM MonitorActivity WHERE Message = 'many'") == 10000, 30000);
                Assert.Equal(10000, db.ExecuteScalar<long>("SELECT COUNT(*) FROM MonitorActivity WHERE Message = 'many'"));
            }
        }

        [Fact]
        public void RepoPublishesTriggersAndAlarmsGoToRedis()
        {
            var redis = ConnectionMultiplexer.Connect("localhost:6379");
            var received = new BlockingCollection<string>();
            string channel = "/test" + Guid.NewGuid().ToString("N");
            // PublishTrigger prefixes the channel with /api, so the test subscribes to the
            // prefixed name.
            redis.GetSubscriber().Subscribe(RedisChannel.Literal("/api" + channel), (c, m) => received.Add(m));

            var repo = new ServiceStackRepo(NewDatabase());
            // The repo's connection is already open right after construction.
            Assert.Equal(ConnectionState.Open, repo.Db.State);
            repo.PublishTrigger(channel, new MonitorId { id = 12345678 });
            string message;
            Assert.True(received.TryTake(out message, 5000));
            // A MonitorId given as a number is published with its dashed code.
            Assert.Contains("\"code\":\"12-34-56-78\"", message);

            string type = "type" + Guid.NewGuid().ToString("N");
            // Alarms are saved to Redis as typed objects and read back by their unique AlarmType.
            Alarm<List<int>>.SaveToRedis(new PooledRedisClientManager("localhost:6379").GetClient(), type, new List<int> { 1, 2 });
            var stored = new PooledRedisClientManager("localhost:6379").GetClient().As<Alarm<List<int>>>().GetAll();
            Assert.Equal(new List<int> { 1, 2 }, stored.Single(a => a.AlarmType == type).AlarmListDetails);
        }

        [Fact]
        public void MonitoringTypesKeepTheirRules()
        {
            // The eight digits are split into pairs, so 12345678 becomes 12-34-56-78, and group is
            // the third pair, 56.
            var id = new MonitorId { id = 12345678 };
            Assert.Equal("12-34-56-78", id.code);
            Assert.Equal("56", id.group);
            // A code that isn't made of digit pairs gives id 0 and module "99".
            var unknown = new MonitorId { code = "xx-yy" };
            Assert.Equal(0, unknown.id);
            Assert.Equal("99", unknown.module);

            var context = new DataProcessingContext("p");
            // Successes add up, one increment plus 2 giving 3, and AddError counts one failure.
            context.IncrementSuccessCount();
            context.AddSuccess(2);
            context.AddError(new Exception("x"));
            Assert.Equal(3, context.SuccessItemCount);
            Assert.Equal(1, context.FailedItemCount);

            var status = new MonitorTaskStatus();
            // A null id leaves an empty code rather than null.
            status.SetMonitorId(null);
            Assert.Equal("", status.MonitorIdCode);
        }

        [Fact]
        public void ExtensionsConvertTimesCacheAndParse()
        {
            // On a summer date Berlin is UTC+2, so 14:00 local becomes 12:00 UTC, returned with a
            // zero offset.
            var berlin = new DateTime(2024, 7, 1, 14, 0, 0).ConvertLocalTimeToUtc("Europe/Berlin");
            Assert.Equal(new DateTimeOffset(2024, 7, 1, 12, 0, 0, TimeSpan.Zero), berlin);
            Assert.Equal(TimeSpan.Zero, berlin.Offset);
            // A null zone treats the time as already UTC.
            Assert.Equal(new DateTimeOffset(2024, 7, 1, 14, 0, 0, TimeSpan.Zero), new DateTime(2024, 7, 1, 14, 0, 0).ConvertLocalTimeToUtc(null));
            Assert.Equal(TimeSpan.FromHours(2), new DateTime(2024, 7, 1, 12, 0, 0).ConvertUtcTimeToTimeZone("Europe/Berlin").Offset);

            var cache = new MemoryCache("t");
            // The 300 ms absolute expiry comes first, so after 1.5 seconds the entry is gone
            // although the one-minute sliding window hasn't run out.
            cache.AddBothExpirations("k", "v", DateTimeOffset.Now.AddMilliseconds(300), TimeSpan.FromMinutes(1), null);
            Assert.True(cache.ContainsWithBothExpirations("k"));
            Thread.Sleep(1500);
            Assert.False(cache.ContainsWithBothExpirations("k"));

            // Text that isn't a number gives null instead of throwing.
            Assert.Null("x".ToInt32OrNull());
            Assert.Equal(true, "true".ToBoolOrNull());
            // A null double becomes an empty string; with no digit count, 0.004 keeps its digits
            // while 0.0004 is formatted as 0.00.
            Assert.Equal("", ((double?)null).RoundSafely(2));
            Assert.Equal("0.004", 0.004.RoundSafely(null));
            Assert.Equal("0.004", 0.004.RoundSafelyNoFormat(null));
            Assert.Equal("0.00", 0.0004.RoundSafely(null));
            Assert.Equal(5, new XAttribute("a", "5").ToInt32());
            // An empty attribute converts to DBNull.Value, ready for use as a database parameter.
            Assert.Equal(DBNull.Value, new XAttribute("a", "").ToInt32OrDbNull());
        }
    }
}
