using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Norvitro.Utils.TCP;
using Xunit;

namespace Norvitro.Tests
{
    public class TcpServerTests
    {
        static void Send(System.Net.Sockets.TcpClient client, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            client.GetStream().Write(bytes, 0, bytes.Length);
            Thread.Sleep(100);
        }

        static void WaitFor(ConcurrentQueue<string> lines, int count)
        {
            var watch = Stopwatch.StartNew();
            while (lines.Count < count && watch.ElapsedMilliseconds < 5000)
                Thread.Sleep(20);
        }

        [Fact]
        public void LinesSplitAcrossReadsArriveWholeAndAClientMayLeave()
        {
            int port = Net.FreePort();
            var server = new TorrozaTCPServer("/api", 4, 1024) { Port = port };
            var lines = new ConcurrentQueue<string>();
            server.MessageArrived += (s, json, tcp, e) => lines.Enqueue(e.text);
            server.Start();
            try
            {
                using (var client = Net.Connect(port))
                {
                    Send(client, "hel");
                    Send(client, "lo\r\nwor");
                    Send(client, "ld\r\n");
                    WaitFor(lines, 2);
                }
                using (var client = Net.Connect(port))
                {
                    Send(client, "again\r\n");
                    WaitFor(lines, 3);
                }
                Assert.Equal(new[] { "hello", "world", "again" }, lines.ToArray());
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
