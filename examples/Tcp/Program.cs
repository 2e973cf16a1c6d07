/*
 * Runs a TCP request/answer round trip inside one process. It picks a free loopback port, serves
 * it with SuperSocketServer and UpperCaseProcessor, and has a TorrozaTCP client send two lines. It
 * then counts answers with a CountdownEvent, stops both ends and prints the file the client
 * recorded.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Norvitro.Utils.TCP;
using Norvitro.Utils.TCP.SuperSocketServer;

namespace Examples.Tcp
{
    /// <summary>
    /// A request/answer server with a processor of its own, and a TorrozaTCP client that sends it
    /// two requests and records the answers it reads as a race file.
    /// </summary>
    class Program
    {
        class UpperCaseProcessor : ITcpServerTaskProcessor
        {
            public string ProcessMessage(string message, string requestor = "")
            {
                // Each answer is the request in invariant upper case, ending with CRLF.
                return message.ToUpperInvariant() + "\r\n";
            }
        }

        static void Main()
        {
            // Port 0 lets the operating system pick a free port. The probe is stopped once the
            // port is known, so the server can bind to it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var server = new SuperSocketServer(port, new UpperCaseProcessor(), 10, 10, new SuperSocketILogFactory(), 0, null);
            server.Start();

            var client = new TorrozaTCP { host = "127.0.0.1", port = port, discardFirst = false, DataLogPath = Path.Combine(AppContext.BaseDirectory, "datalog") };
            // Set to two, one count per expected answer. Wait returns after both answers or after
            // 5000 ms, and the program goes on either way.
            var answers = new CountdownEvent(2);
            // The handler is attached before reading starts, so every answer that arrives reaches
            // it.
            client.MessageArrived += (sender, e) => { Console.WriteLine("answer: " + e.text); answers.Signal(); };
            client.StartReading(false);
            client.SendMessage("hello");
            client.SendMessage("world");
            answers.Wait(5000);
            client.Kill();
            server.Stop();
            Console.WriteLine("recorded: " + client.DataLogActiveFile);
            Console.WriteLine(File.ReadAllText(client.DataLogActiveFile));
        }
    }
}
