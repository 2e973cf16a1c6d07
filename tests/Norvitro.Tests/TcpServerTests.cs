/*
 * Exercises the TCP servers and clients over loopback sockets. TorrozaTCPServer gets lines split
 * across writes, more clients than its limit, and reply and broadcast checks. TorrozaTCPB and
 * TorrozaTCP connect to a TcpListener the test owns; they cut the stream into framed records or
 * CRLF lines, log them under a dated folder and send back, and one recording is replayed through
 * RaceSimulator. The socket-async, SuperSocket and synchronized servers all answer through the
 * Upper processor. Every server or client is stopped in a finally or at the end so ports are
 * released for the next test.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Caching;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Norvitro.Lorvolin.RaceSim;
using Norvitro.Utils.TCP;
using Norvitro.Utils.TCP.SuperSocketServer;
using Norvitro.Utils.TCP.SynchronizedTCPServer;
using Xunit;

namespace Norvitro.Tests
{
    public class TcpServerTests
    {
        /// <summary>The caller's processor: answers the upper-cased request and counts its calls.</summary>
        class Upper : ITcpServerTaskProcessor, ITcpServerTaskProcessorBuilder<ITcpServerTaskProcessor>
        {
            public int Calls;
            public string ProcessMessage(string message, string requestor = "")
            {
                Interlocked.Increment(ref Calls);
                // Replies end with CRLF so the tests' line readers can tell where each answer
                // ends.
                return message.ToUpperInvariant() + "\r\n";
            }
            public ITcpServerTaskProcessor CreateInstance() { return this; }
        }

        static void Send(TcpClient client, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            client.GetStream().Write(bytes, 0, bytes.Length);
            // The pause makes the next write likely to reach the server as a separate read, which
            // the split-input checks rely on.
            Thread.Sleep(100);
        }

        [Fact]
        public void LinesSplitAcrossReadsArriveWholeAndAClientMayLeave()
        {
            int port = Net.FreePort();
            // The 4 leaves room for both clients used here, while the next test's 1 allows only
            // one connection at a time.
            var server = new TorrozaTCPServer("/api", 4, 1024) { Port = port };
            var lines = new ConcurrentQueue<string>();
            // The handler throws on "boom", and "again" on the same socket still arrives, so a
            // failing subscriber doesn't end the connection.
            server.MessageArrived += (s, json, tcp, e) => { lines.Enqueue(e.text); if (e.text == "boom") throw new InvalidOperationException(); };
            server.Start();
            try
            {
                using (var client = Net.Connect(port))
                {
                    // "hel", "lo\r\nwor" and "ld\r\n" must come out as "hello" and "world", so the
                    // unterminated tail of each read is held until its CRLF arrives.
                    Send(client, "hel");
                    Send(client, "lo\r\nwor");
                    Send(client, "ld\r\n");
                    Net.WaitFor(() => lines.Count == 2);
                }
                using (var client = Net.Connect(port))
                {
                    // A CR ending one write and the LF starting the next still close a single
                    // line, "again".
                    Send(client, "boom\r\nagain\r");
                    Send(client, "\n");
                    Net.WaitFor(() => lines.Count == 4);
                }
                // The order across both connections holds because the second client connects only
                // after the first client's lines were counted.
                Assert.Equal(new[] { "hello", "world", "boom", "again" }, lines.ToArray());
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void AFullServerDropsANewClientAndAcceptsOnceASlotIsFree()
        {
            int port = Net.FreePort();
            var server = new TorrozaTCPServer("/api", 1, 1024) { Port = port };
            var lines = new ConcurrentQueue<string>();
            server.MessageArrived += (s, json, tcp, e) => lines.Enqueue(e.text);
            server.Start();
            try
            {
                using (var first = Net.Connect(port))
                {
                    using (var second = Net.Connect(port))
                    {
                        second.Client.ReceiveTimeout = 3000;
                        // Receive returning 0 means the server closed the extra connection in an
                        // orderly way; the 3 s timeout turns a hang into a failure.
                        Assert.Equal(0, second.Client.Receive(new byte[1]));
                    }
                    // The first client is still served after the second was refused.
                    Send(first, "a\r\n");
                    Net.WaitFor(() => lines.Count == 1);
                }
                // The pause gives the server time to see the first client leave and free its slot
                // before the third connects.
                Thread.Sleep(300);
                using (var third = Net.Connect(port))
                {
                    Send(third, "c\r\n");
                    Net.WaitFor(() => lines.Count == 2);
                }
                Assert.Equal(new[] { "a", "c" }, lines.ToArray());
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void ServerAnswersTheSenderAndBroadcastsToAll()
        {
            int port = Net.FreePort();
            var server = new TorrozaTCPServer("/api", 4, 1024) { Port = port };
            // Replying through the tcp argument with s sends the answer to the sender only.
            server.MessageArrived += (s, json, tcp, e) => tcp.SendMessage("re:" + e.text + "\r\n", s);
            server.Start();
            try
            {
                using (var first = Net.Connect(port))
                using (var second = Net.Connect(port))
                {
                    // Only the second client sends, and only it gets "re:ping".
                    Send(second, "ping\r\n");
                    Assert.Equal("re:ping\r\n", Net.ReadUntil(second, "\r\n"));
                    server.BroadcastMessage("all\r\n");
                    // BroadcastMessage reaches both clients, while SendMessage without a target
                    // reaches only the first connection. The second client must therefore see
                    // "all" and then nothing more for 500 ms.
                    server.SendMessage("first\r\n");
                    Assert.Equal("all\r\nfirst\r\n", Net.ReadUntil(first, "first\r\n"));
                    Assert.Equal("all\r\n", Net.ReadUntil(second, "first", 500));
                }
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void BinaryClientFramesRecordsLogsThemAndSends()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint for
            // the client.
            var feed = new TcpListener(IPAddress.Loopback, 0);
            feed.Start();
            // A fresh folder per run means the single-file checks at the end see only this test's
            // logs.
            string logPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var client = new TorrozaTCPB { host = "127.0.0.1", port = ((IPEndPoint)feed.LocalEndpoint).Port, DataLogPath = logPath };
            var records = new ConcurrentQueue<byte[]>();
            client.MessageArrived += (s, e) => records.Enqueue(e.bytes);
            try
            {
                client.StartReading(false);
                // AcceptTcpClient picks up the connection StartReading made.
                using (var peer = feed.AcceptTcpClient())
                {
                    byte[] marker = { 0x6D, 0x5D, 0x0A, 0x82 };
                    // Seven frames, each the marker, a two-byte length 2, a counter byte from 1 to
                    // 7, and 0xEE, all in one write.
                    var seven = Enumerable.Range(1, 7).SelectMany(i => marker.Concat(new byte[] { 0, 2, (byte)i, 0xEE })).ToArray();
                    peer.GetStream().Write(seven, 0, seven.Length);
                    // The eighth frame is split inside its marker: three marker bytes, a pause,
                    // then the fourth byte with length 1 and 0x42. It must still come out as one
                    // whole record.
                    peer.GetStream().Write(marker, 0, 3);
                    Thread.Sleep(100);
                    peer.GetStream().Write(new byte[] { 0x82, 0, 1, 0x42 }, 0, 4);
                    Net.WaitFor(() => records.Count == 8);
                    Assert.Equal(8, records.Count);
                    // Records keep their marker and length bytes, and the seventh carries counter
                    // 7.
                    Assert.Equal(new byte[] { 0x6D, 0x5D, 0x0A, 0x82, 0, 2, 7, 0xEE }, records.ElementAt(6));
                    Assert.Equal(new byte[] { 0x6D, 0x5D, 0x0A, 0x82, 0, 1, 0x42 }, records.Last());

                    client.SendMessage("ack", false);
                    // The peer receives exactly "ack", with no line ending added.
                    Assert.Equal("ack", Net.ReadUntil(peer, "ack", 2000));
                }
                // Logging leaves one .race and one .log file named tcplog.* in a folder named for
                // today's local date.
                var day = Path.Combine(logPath, DateTime.Now.ToString("yyyyMMdd"));
                Assert.Single(Directory.GetFiles(day, "tcplog.*.race"));
                Assert.Single(Directory.GetFiles(day, "tcplog.*.log"));
            }
            finally
            {
                client.Kill();
                feed.Stop();
            }
        }

        [Fact]
        public void LineClientSplitsLinesAndRecordsAFileTheSimulatorReplays()
        {
            var feed = new TcpListener(IPAddress.Loopback, 0);
            feed.Start();
            string logPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var client = new TorrozaTCP { host = "127.0.0.1", port = ((IPEndPoint)feed.LocalEndpoint).Port, DataLogPath = logPath };
            var lines = new ConcurrentQueue<string>();
            client.MessageArrived += (s, e) => lines.Enqueue(e.text);
            try
            {
                client.StartReading(false);
                using (var peer = feed.AcceptTcpClient())
                {
                    // Without discardFirst set to false, the first line, "partial first", raises
                    // no event, while "$B t" and "wo\r\n" join into "$B two".
                    Send(peer, "partial first\r\n$A one\r\n$B t");
                    Send(peer, "wo\r\n");
                    Net.WaitFor(() => lines.Count == 2);
                    Assert.Equal(new[] { "$A one", "$B two" }, lines.ToArray());
                    client.SendMessage("hello");
                    // SendMessage adds CRLF to the text.
                    Assert.Equal("hello\r\n", Net.ReadUntil(peer, "\n", 2000));
                }
            }
            finally
            {
                client.Kill();
                feed.Stop();
            }

            // The recording holds all three lines, including the one the event skipped, as the
            // replay below shows.
            string recorded = client.DataLogActiveFile;
            Assert.StartsWith(Path.Combine(logPath, DateTime.Now.ToString("yyyyMMdd")), recorded);
            int port = Net.FreePort();
            var race = new RaceSimulator { Port = port, LoopFile = false, PlaybackRate = 1, RaceFile = recorded };
            var connected = new ManualResetEvent(false);
            // The replay thread waits in MessageSent until the viewer has connected, so no
            // recorded line is sent too early.
            race.MessageSent += (s, e) => connected.WaitOne(5000);
            new Thread(() => race.Start()) { IsBackground = true }.Start();
            var viewer = new TorrozaTCP { host = "127.0.0.1", port = port, DataLogEnabled = false, discardFirst = false };
            var replayed = new ConcurrentQueue<string>();
            // Error events are left out so only replayed lines are compared.
            viewer.MessageArrived += (s, e) => { if (!e.isError) replayed.Enqueue(e.text); };
            viewer.StartReading();
            Thread.Sleep(200);
            connected.Set();
            Net.WaitFor(() => replayed.Contains("$B two"));
            viewer.Kill();
            // With discardFirst false the viewer keeps the first line, so all three recorded lines
            // come back in order.
            Assert.Equal(new[] { "partial first", "$A one", "$B two" }, replayed.ToArray());
        }

        [Fact]
        public void LineClientSplitsOnSingleBytesAndNul()
        {
            // IsSingleByte is set only when the first byte is nonzero and the second is 0, which
            // is the '|' case. The pair 0,0 and CR LF are set as two-byte EndOfRecord values.
            foreach (var end in new[] { new byte[] { (byte)'|', 0 }, new byte[] { 0, 0 }, new byte[] { 13, 10 } })
            {
                var feed = new TcpListener(IPAddress.Loopback, 0);
                feed.Start();
                var client = new TorrozaTCP { host = "127.0.0.1", port = ((IPEndPoint)feed.LocalEndpoint).Port, DataLogEnabled = false, discardFirst = false, IsSingleByte = end[0] != 0 && end[1] == 0, EndOfRecord = end };
                var lines = new ConcurrentQueue<string>();
                client.MessageArrived += (s, e) => lines.Enqueue(e.text);
                try
                {
                    client.StartReading(false);
                    using (var peer = feed.AcceptTcpClient())
                    {
                        // The peer sends the full pair only for CR LF; for '|' and NUL just the
                        // first byte goes on the wire.
                        byte[] term = end[1] == 10 ? end : new[] { end[0] };
                        // Two records, "xab" and "cd", each followed by the terminator.
                        var bytes = new byte[] { (byte)'x', (byte)'a', (byte)'b' }.Concat(term).Concat(new byte[] { (byte)'c', (byte)'d' }).Concat(term).ToArray();
                        // the second read starts with the last byte of the first terminator
                        peer.GetStream().Write(bytes, 0, 2 + term.Length);
                        Thread.Sleep(100);
                        peer.GetStream().Write(bytes, 2 + term.Length, bytes.Length - 2 - term.Length);
                        Net.WaitFor(() => lines.Count == 2);
                    }
                    Assert.Equal(new[] { "xab", "cd" }, lines.ToArray());
                }
                finally
                {
                    client.Kill();
                    feed.Stop();
                }
            }
        }

        [Fact]
        public void SyncSendWaitsForItsOwnReplyOrItsTimeout()
        {
            var feeds = new[] { new TcpListener(IPAddress.Loopback, 0), new TcpListener(IPAddress.Loopback, 0) };
            // Each client has its own feed, so a line on the other connection can't answer this
            // client's sync send.
            var clients = feeds.Select(f => { f.Start(); return new TorrozaTCP { host = "127.0.0.1", port = ((IPEndPoint)f.LocalEndpoint).Port, DataLogEnabled = false, discardFirst = false, SendSyncTimeout = 2000 }; }).ToArray();
            try
            {
                foreach (var client in clients)
                    client.StartReading(false);
                using (var peer = feeds[0].AcceptTcpClient())
                using (var other = feeds[1].AcceptTcpClient())
                {
                    // SendMessageSync blocks until a reply line arrives or SendSyncTimeout passes,
                    // so it runs on a task; "ask" reaches the peer with CRLF.
                    var reply = Task.Run(() => clients[0].SendMessageSync("ask"));
                    Net.ReadUntil(peer, "ask\r\n");
                    // "theirs" arrives first but on the other connection; the answer is the first
                    // line on this client's own connection, "mine".
                    Send(other, "theirs\r\n");
                    Send(peer, "mine\r\n");
                    Assert.True(reply.Wait(5000));
                    Assert.Equal("mine", reply.Result);

                    // With 300 ms and no answer from the peer, the call returns an empty string
                    // rather than throwing.
                    clients[0].SendSyncTimeout = 300;
                    reply = Task.Run(() => clients[0].SendMessageSync("again"));
                    Assert.True(reply.Wait(5000));
                    Assert.Equal("", reply.Result);
                }
            }
            finally
            {
                foreach (var client in clients)
                    client.Kill();
                foreach (var feed in feeds)
                    feed.Stop();
            }
        }

        [Fact]
        public void SocketAsyncServerAnswersCompleteLinesOnly()
        {
            int port = Net.FreePort();
            var processor = new Upper();
            // Answers come from the Upper processor, and nothing is answered until CRLF completes
            // a line.
            var server = new Norvitro.Utils.TCP.SocketAsyncTcpServer.SocketAsyncTcpServer(4, 64, Encoding.UTF8, processor, MemoryCache.Default, 0);
            server.Start(port);
            using (var client = Net.Connect(port))
            {
                Send(client, "abc");
                Send(client, "def\r\none\r\ntwo\r\n");
                // "abc" alone gets no reply; once "def\r\none\r\ntwo\r\n" arrives, each of the
                // three complete lines gets its own reply, "ABCDEF" first.
                Assert.Equal("ABCDEF\r\nONE\r\nTWO\r\n", Net.ReadUntil(client, "TWO\r\n"));
                string longer = new string('x', 40) + "\r\n";
                // A 42-byte line, longer than the earlier ones, is still answered whole.
                Send(client, longer);
                Assert.Equal(longer.ToUpperInvariant(), Net.ReadUntil(client, "\r\n"));
                // Input is decoded as UTF-8, so the two-byte é characters upper-case to É. The
                // reply is taken from a single Read of at most 64 bytes.
                var reply = Encoding.UTF8.GetBytes("été\r\n");
                client.GetStream().Write(reply, 0, reply.Length);
                reply = new byte[64];
                client.ReceiveTimeout = 5000;
                Assert.Equal("ÉTÉ\r\n", Encoding.UTF8.GetString(reply, 0, client.GetStream().Read(reply, 0, reply.Length)));
            }
            // The TorrozaTCP line client adds CRLF to what it sends, so this server answers it
            // too.
            var lineClient = new TorrozaTCP { host = "127.0.0.1", port = port, DataLogEnabled = false, discardFirst = false };
            var answers = new ConcurrentQueue<string>();
            lineClient.MessageArrived += (s, e) => answers.Enqueue(e.text);
            lineClient.StartReading(false);
            lineClient.SendMessage("hello-line");
            Net.WaitFor(() => answers.Count == 1);
            lineClient.Kill();
            Assert.Equal(new[] { "HELLO-LINE" }, answers.ToArray());
            Task.Run(() => server.Stop()).Wait();
        }

        [Fact]
        public void SuperSocketServerAnswersAndCachesBySymbol()
        {
            int port = Net.FreePort();
            var processor = new Upper();
            // Repeated quote requests for the same symbol are answered from MemoryCache.Default
            // instead of the processor.
            var server = new SuperSocketServer(port, processor, 10, 10, new SuperSocketILogFactory(), 60000, MemoryCache.Default);
            server.Start();
            try
            {
                using (var client = Net.Connect(port))
                {
                    Send(client, "quote?symbol=abc\r\n");
                    Assert.Equal("QUOTE?SYMBOL=ABC\r\n", Net.ReadUntil(client, "\r\n"));
                    Send(client, "quote?symbol=abc\r\n");
                    Assert.Equal("QUOTE?SYMBOL=ABC\r\n", Net.ReadUntil(client, "\r\n"));
                    Send(client, "plain\r\n");
                    Assert.Equal("PLAIN\r\n", Net.ReadUntil(client, "\r\n"));
                }
                // Three requests make only two processor calls: the repeated "symbol=abc" request
                // was answered without calling Upper, while "plain" has no symbol and reached it.
                Assert.Equal(2, processor.Calls);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void SynchronizedServerAnswersEachLine()
        {
            int port = Net.FreePort();
            var server = new TorrozaSynchronizedTCPServer(port, Encoding.ASCII);
            // Start blocks while serving, so it runs on a background thread; Stop later lets it
            // return, which the Join at the end checks.
            var running = new Thread(() => server.Start(new Upper())) { IsBackground = true };
            running.Start();
            using (var client = Net.Connect(port))
            {
                // Lines split mid-word and between CR and LF still come back as ONE, TWO and
                // THREE, in order.
                Send(client, "one\r\ntw");
                Send(client, "o\r");
                Send(client, "\nthree\r\n");
                Assert.Equal("ONE\r\nTWO\r\nTHREE\r\n", Net.ReadUntil(client, "THREE\r\n"));
                // Once the client stops sending, the server closes its side, so Receive returns 0
                // instead of timing out.
                client.Client.Shutdown(SocketShutdown.Send);
                client.Client.ReceiveTimeout = 3000;
                Assert.Equal(0, client.Client.Receive(new byte[1]));
            }
            server.Stop();
            Assert.True(running.Join(5000));
        }
    }
}
