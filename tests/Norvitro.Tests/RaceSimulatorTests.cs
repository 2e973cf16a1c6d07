using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Norvitro.Lorvolin.RaceSim;
using Xunit;

namespace Norvitro.Tests
{
    public class RaceSimulatorTests
    {
        /// <summary>Replays content with no TCP listener and returns the messages MessageSent reported.</summary>
        static List<string> Replay(string content, Action<RaceSimulator> setup = null)
        {
            var race = new RaceSimulator { Port = 0, LoopFile = false, PlaybackRate = 1000, RaceFile = Net.TempFile(content) };
            setup?.Invoke(race);
            var sent = new List<string>();
            race.MessageSent += (s, e) => sent.Add(e.message);
            race.Start();
            return sent;
        }

        [Fact]
        public void ReplaysEachLineFormToATcpClientWithScaledTiming()
        {
            int port = Net.FreePort();
            string file = Net.TempFile("~: 1000 :~\n120000.000 >>> A first\n120000.600 >>> B second\nplain line\nchunk~: 10 :~\n");
            var race = new RaceSimulator { Port = port, LoopFile = false, PlaybackRate = 2, RaceFile = file };
            new Thread(() => race.Start()) { IsBackground = true }.Start();
            using (var client = Net.Connect(port))
            {
                var first = Net.ReadUntil(client, "first\n");
                var watch = Stopwatch.StartNew();
                var rest = Net.ReadUntil(client, "chunk");
                Assert.Equal("A first\n", first);
                Assert.Equal("B second\nplain line\nchunk", rest);
                Assert.InRange(watch.ElapsedMilliseconds, 200, 2000);
            }
        }

        [Fact]
        public void FileNameIsFoundUnderTheDatalogFolderOrReported()
        {
            string file = Net.TempFile("120000.000 >>> $A\n");
            var sent = Replay("", r => { r.DatalogPath = Path.GetDirectoryName(file); r.RaceFile = Path.GetFileName(file); });
            Assert.Contains("$A", sent);

            sent = Replay("", r => { r.DatalogPath = Path.GetTempPath(); r.RaceFile = "missing.race"; });
            Assert.Contains("Could not find a file to run.", sent);
        }

        [Fact]
        public void IgnoreRulesSkipLinesUntilTheirMatch()
        {
            var sent = Replay("120000.000 >>> $P telem\n120000.010 >>> $A one\n120000.020 >>> $B two\n", r => { r.IgnoreUntilFirst = "$B"; });
            Assert.DoesNotContain("$A one", sent);
            Assert.Contains("$B two", sent);

            sent = Replay("115959.000 >>> $A early\n120000.000 >>> $B late\n", r => { r.IgnoreUntil = 1200; });
            Assert.DoesNotContain("$A early", sent);
            Assert.Contains("$B late", sent);

            sent = Replay("120000.000 >>> $P telem\n120000.010 >>> $A one\n", r => { r.IgnoreTelem = true; });
            Assert.DoesNotContain("$P telem", sent);
            Assert.Contains("$A one", sent);

            sent = Replay("115959.000 >>> $A early\n", r => { r.IgnoreUntil = 1200; r.LoopFile = true; });
            Assert.Contains("All lines skipped. (1) 1200/", sent);
        }
    }
}
