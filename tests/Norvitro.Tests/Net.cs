/*
 * Loopback TCP helpers for tests: pick a free port, connect with retries, read text until an
 * expected substring arrives, poll a condition, and write a temporary file. Each wait is bounded
 * by a Stopwatch deadline instead of failing, so callers must check the result themselves.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Norvitro.Tests
{
    /// <summary>Loopback helpers: a free port, and a TCP client that collects what it receives.</summary>
    static class Net
    {
        /// <summary>The servers accept and read on pool threads: start enough that blocked test threads don't delay them.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            ThreadPool.SetMinThreads(64, 64);
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose an unused port; stopping the listener releases it for the
            // server under test to bind.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Polls until done or the timeout passes.</summary>
        public static void WaitFor(Func<bool> done, int timeoutMs = 5000)
        {
            var watch = Stopwatch.StartNew();
            // On timeout this returns quietly, so the caller must recheck the condition.
            while (!done() && watch.ElapsedMilliseconds < timeoutMs)
                Thread.Sleep(20);
        }

        public static TcpClient Connect(int port)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    // Refused connections while the server starts are retried every 50 ms; after
                    // 5000 ms the filter turns false and the SocketException propagates.
                    return new TcpClient("127.0.0.1", port);
                }
                catch (SocketException) when (watch.ElapsedMilliseconds < 5000)
                {
                    Thread.Sleep(50);
                }
            }
        }

        /// <summary>Reads until the text received contains expected or the timeout passes.</summary>
        public static string ReadUntil(TcpClient client, string expected, int timeoutMs = 5000)
        {
            var sb = new StringBuilder();
            var buffer = new byte[4096];
            var stream = client.GetStream();
            var watch = Stopwatch.StartNew();
            while (!sb.ToString().Contains(expected) && watch.ElapsedMilliseconds < timeoutMs)
            {
                // The receive timeout is set to the remaining time, e.g. 5000 ms with 4200 ms
                // elapsed gives 800, and Math.Max keeps it at least 1 because 0 means no timeout.
                client.ReceiveTimeout = Math.Max(1, timeoutMs - (int)watch.ElapsedMilliseconds);
                int read;
                // A receive timeout surfaces as an IOException; it and a closed connection both
                // end the loop, returning the partial text.
                try { read = stream.Read(buffer, 0, buffer.Length); }
                catch (IOException) { break; }
                if (read == 0) break;
                sb.Append(Encoding.ASCII.GetString(buffer, 0, read));
            }
            return sb.ToString();
        }

        public static string TempFile(string content)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".race");
            File.WriteAllText(path, content);
            return path;
        }
    }
}
