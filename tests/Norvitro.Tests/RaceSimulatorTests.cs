/*
 * Drives RaceSimulator and CosworthSimulator replays of recorded files and watches the output
 * through the MessageSent event or through a real TCP client. Timestamped lines lose their prefix
 * and gain CRLF, gaps between timestamps are scaled by PlaybackRate, and ignore options drop lines
 * before a match or a time of day. A ServiceStack host exposes play, pause, restart and settings
 * routes that act on the simulator registered in its container. Where a replay runs on a
 * background thread, the tests gate MessageSent on the client connecting or read with timeouts, so
 * data isn't sent before anyone listens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Norvitro.Lorvolin.RaceSim;
using Xunit;

namespace Norvitro.Tests
{
    /// <summary>
    /// xUnit runs tests in the same collection one after another, so these listeners and the HTTP
    /// host never run alongside the other "hosts" tests.
    /// </summary>
    [Collection("hosts")]
    public class RaceSimulatorTests
    {
        /// <summary>Replays content with no TCP listener and returns the messages MessageSent reported.</summary>
        static List<string> Replay(string content, Action<RaceSimulator> setup = null)
        {
            // Port 0 skips the listener, and a PlaybackRate of 1000 shrinks each timestamp gap a
            // thousandfold. With LoopFile false, Start makes one pass on the calling thread and
            // returns.
            var race = new RaceSimulator { Port = 0, LoopFile = false, PlaybackRate = 1000, RaceFile = Net.TempFile(content) };
            setup?.Invoke(race);
            var sent = new List<string>();
            // The handler is subscribed before Start so every message is collected, in the order
            // sent.
            race.MessageSent += (s, e) => sent.Add(e.message);
            race.Start();
            return sent;
        }

        [Fact]
        public void ReplaysEachLineFormToATcpClientWithScaledTiming()
        {
            int port = Net.FreePort();
            // The "~: 1000 :~" line sends nothing to the client, and timestamped lines lose
            // everything up to ">>> ". The plain line is sent as is, and every line gains CRLF
            // except "chunk", whose trailing "~: 10 :~" leaves it without one.
            string file = Net.TempFile("~: 1000 :~\n120000.000 >>> A first\n120000.600 >>> B second\nplain line\nchunk~: 10 :~\n");
            var race = new RaceSimulator { Port = port, LoopFile = false, PlaybackRate = 2, RaceFile = file };
            new Thread(() => race.Start()) { IsBackground = true }.Start();
            using (var client = Net.Connect(port))
            {
                var first = Net.ReadUntil(client, "first\r\n");
                // The clock starts once "A first" has arrived, so it times the 0.600 s gap to "B
                // second". At PlaybackRate 2 that gap is about 300 ms, and the 200–2000 ms range
                // allows for scheduling.
                var watch = Stopwatch.StartNew();
                var rest = Net.ReadUntil(client, "chunk");
                Assert.Equal("A first\r\n", first);
                Assert.Equal("B second\r\nplain line\r\nchunk", rest);
                Assert.InRange(watch.ElapsedMilliseconds, 200, 2000);
            }
        }

        [Fact]
        public void FileNameIsFoundUnderTheDatalogFolderOrReported()
        {
            string file = Net.TempFile("120000.000 >>> $A\n");
            // DatalogPath joined with a bare file name finds the file; the empty content given to
            // Replay goes unused because RaceFile is replaced.
            var sent = Replay("", r => { r.DatalogPath = Path.GetDirectoryName(file); r.RaceFile = Path.GetFileName(file); });
            Assert.Contains("$A", sent);

            sent = Replay("", r => { r.DatalogPath = Path.GetTempPath(); r.RaceFile = "missing.race"; });
            // A missing file doesn't throw; it is reported through MessageSent.
            Assert.Contains("Could not find a file to run.", sent);
        }

        [Fact]
        public void IgnoreRulesSkipLinesUntilTheirMatch()
        {
            // IgnoreUntilFirst drops every line before the first "$B" line, the $P line included.
            var sent = Replay("120000.000 >>> $P telem\n120000.010 >>> $A one\n120000.020 >>> $B two\n", r => { r.IgnoreUntilFirst = "$B"; });
            Assert.DoesNotContain("$A one", sent);
            Assert.Contains("$B two", sent);

            // IgnoreUntil 1200 drops lines stamped before 12:00, so 11:59:59 is skipped and
            // 12:00:00 is sent.
            sent = Replay("115959.000 >>> $A early\n120000.000 >>> $B late\n", r => { r.IgnoreUntil = 1200; });
            Assert.DoesNotContain("$A early", sent);
            Assert.Contains("$B late", sent);

            // IgnoreTelem drops only the $P line.
            sent = Replay("120000.000 >>> $P telem\n120000.010 >>> $A one\n", r => { r.IgnoreTelem = true; });
            Assert.DoesNotContain("$P telem", sent);
            Assert.Contains("$A one", sent);

            // Even with LoopFile on, a file whose every line is skipped is reported, quoting the
            // 1200 setting, and Replay still returns.
            sent = Replay("115959.000 >>> $A early\n", r => { r.IgnoreUntil = 1200; r.LoopFile = true; });
            Assert.Contains("All lines skipped. (1) 1200/", sent);
        }
    
        [Fact]
        public void HttpRoutesPauseResumeRestartAndAnswerTheSettings()
        {
            int tcpPort = Net.FreePort(), httpPort = Net.FreePort();
            // Forty untimed lines, L1 to L40, give the routes something to pause and restart
            // partway through.
            string file = Net.TempFile(string.Join("\n", Enumerable.Range(1, 40).Select(i => "L" + i)) + "\n");
            var race = new RaceSimulator { Port = tcpPort, LoopFile = false, RaceFile = file };
            var appHost = new AppHost();
            appHost.Init();
            appHost.Start("http://*:" + httpPort + "/");
            var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + httpPort) };
            try
            {
                // Before any simulator is registered, each route still answers 204 No Content.
                foreach (string route in new[] { "/play", "/pause", "/restart", "/settings" })
                    Assert.Equal(HttpStatusCode.NoContent, http.GetAsync(route).Result.StatusCode);
                // Registering this instance is what lets the routes act on this replay.
                appHost.Container.Register(race);
                new Thread(() => race.Start()) { IsBackground = true }.Start();
                using (var client = Net.Connect(tcpPort))
                {
                    Thread.Sleep(100);
                    Assert.Contains("L3\r\n", Net.ReadUntil(client, "L3\r\n"));
                    Assert.Equal(HttpStatusCode.NoContent, http.GetAsync("/pause").Result.StatusCode);
                    // The first read drains lines already in flight when the pause took effect,
                    // waiting for a "-" that never comes. The second must then see nothing for 500
                    // ms, proving output stopped.
                    Net.ReadUntil(client, "-", 300);
                    Assert.Equal("", Net.ReadUntil(client, "-", 500));

                    http.GetAsync("/play").Result.EnsureSuccessStatusCode();
                    // The line seen after /play can be any L-number, since where the replay stood
                    // depends on timing.
                    Assert.Matches("^L\\d+\r\n", Net.ReadUntil(client, "\n", 1000));

                    http.GetAsync("/restart").Result.EnsureSuccessStatusCode();
                    // /restart goes back to the top, so L1 and L2 arrive again.
                    Assert.Contains("L1\r\nL2\r\n", Net.ReadUntil(client, "L1\r\nL2\r\n", 2000));

                    Assert.Contains("L40\r\n", Net.ReadUntil(client, "L40\r\n"));
                    Thread.Sleep(300);
                    // Restart still works after the whole file has been sent once.
                    http.GetAsync("/restart").Result.EnsureSuccessStatusCode();
                    Assert.StartsWith("L1\r\nL2\r\n", Net.ReadUntil(client, "L1\r\nL2\r\n", 2000));
                }
                string json = http.GetStringAsync("/settings").Result;
                // The settings JSON uses lower-case keys; port is a quoted string, while
                // playbackrate is a number.
                Assert.Contains("\"racefile\":\"" + file + "\"", json);
                Assert.Contains("\"port\":\"" + tcpPort + "\"", json);
                Assert.Contains("\"playbackrate\":1", json);
            }
            finally
            {
                appHost.Dispose();
                // ServiceStack.Text's JsConfig is global, so it is reset with the host to keep
                // serializer settings changed meanwhile from reaching later tests.
                ServiceStack.Text.JsConfig.Reset();
            }
        }

        [Fact]
        public void CosworthLogReachesAClientFrameByFrame()
        {
            byte[] marker = { 0x6D, 0x5D, 0x0A, 0x82 };
            // Three frames, each made of the four marker bytes, a two-byte big-endian length, and
            // that many payload bytes: 3, 2 and 1.
            byte[] log = marker.Concat(new byte[] { 0, 3, 0xAA, 0xBB, 0xCC }).Concat(marker).Concat(new byte[] { 0, 2, 0xDD, 0xEE })
                .Concat(marker).Concat(new byte[] { 0, 1, 0xFF }).ToArray();
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, log);
            int port = Net.FreePort();
            var cosworth = new CosworthSimulator { Port = port, LoopFile = false, RaceFile = file, PlaybackRate = 10 };
            var connected = new ManualResetEvent(false);
            var sent = new List<string>();
            // The handler blocks the replay thread until the test signals that its client is
            // connected, so no frame goes out before anyone listens.
            cosworth.MessageSent += (s, e) => { connected.WaitOne(5000); sent.Add(e.message); };
            var replay = new Thread(() => cosworth.Start()) { IsBackground = true };
            replay.Start();
            using (var client = Net.Connect(port))
            {
                Thread.Sleep(200);
                connected.Set();
                var received = new byte[log.Length];
                int total = 0;
                client.ReceiveTimeout = 5000;
                // A read may return fewer bytes than asked for, so reading loops until the whole
                // log's length has arrived; the 5 s timeout ends the test if bytes never come.
                while (total < log.Length)
                    total += client.GetStream().Read(received, total, log.Length - total);
                Assert.Equal(log, received);
            }
            replay.Join(5000);
            // The client gets the log byte for byte, and after the first four reported messages
            // each frame is reported as hyphenated hex of its marker, length and payload.
            Assert.Equal(new[] { "6D-5D-0A-82-00-03-AA-BB-CC", "6D-5D-0A-82-00-02-DD-EE", "6D-5D-0A-82-00-01-FF" }, sent.Skip(4).ToArray());
        }
    }
}
