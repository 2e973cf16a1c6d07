/*
 * Holds a TcpClient, a query string, a JsonServiceClient and a TorrozaTCPServer together; it has
 * no behavior of its own.
 */
#region Usings

using System.Net.Sockets;
using System.Timers;

using ServiceStack.Logging;
using System.Runtime.Caching;
using ServiceStack;
#endregion

namespace Norvitro.Utils.TCP
{
    public class TCPTask
    {
        public TcpClient tcpClient { get; set; }
        public string query { get; set; }
        public JsonServiceClient jsonClient { get; set; }
        public TorrozaTCPServer tcpServer;
    }
}
