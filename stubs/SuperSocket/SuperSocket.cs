// Stand-in for the SuperSocket server library (SuperSocket.SocketBase), which is not served on
// NuGet here: an AppServer on TcpListener where each line a client sends (CRLF or LF) is one request.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SuperSocket.SocketBase.Config;
using SuperSocket.SocketBase.Logging;
using SuperSocket.SocketBase.Protocol;

namespace SuperSocket.SocketBase.Logging
{
    public interface ILog
    {
        void Info(object message);
        void Error(object message, Exception exception);
    }

    public interface ILogFactory
    {
        ILog GetLog(string name);
    }
}

namespace SuperSocket.SocketBase.Config
{
    /// <summary>Thread pool settings of the server process.</summary>
    public class ConfigurationSource
    {
        public int MinWorkingThreads { get; set; }
        public int MaxWorkingThreads { get; set; }
        public int MinCompletionPortThreads { get; set; }
        public int MaxCompletionPortThreads { get; set; }
        public bool DisablePerformanceDataCollector { get; set; }
    }

    public class ServerConfig
    {
        public string Name { get; set; }
        public int Port { get; set; }
        public int ListenBacklog { get; set; }
        public bool SyncSend { get; set; }
        public SocketMode Mode { get; set; }
        public int SendingQueueSize { get; set; }
        public int MaxConnectionNumber { get; set; }
        public int KeepAliveTime { get; set; }
        public int KeepAliveInterval { get; set; }
        public string TextEncoding { get; set; }
    }
}

namespace SuperSocket.SocketBase.Protocol
{
    /// <summary>A request line; Key is its first word.</summary>
    public class StringRequestInfo
    {
        public StringRequestInfo(string key)
        {
            Key = key;
        }

        public string Key { get; private set; }
    }
}

namespace SuperSocket.SocketBase
{
    public enum SocketMode
    {
        Tcp,
        Udp
    }

    public delegate void RequestHandler<TAppSession, TRequestInfo>(TAppSession session, TRequestInfo requestInfo);

    /// <summary>One connected client.</summary>
    public class AppSession
    {
        readonly TcpClient client;
        readonly Encoding encoding;

        internal AppSession(TcpClient client, Encoding encoding)
        {
            this.client = client;
            this.encoding = encoding;
            RemoteEndPoint = (IPEndPoint)client.Client.RemoteEndPoint;
        }

        public IPEndPoint RemoteEndPoint { get; private set; }

        public void Send(string message)
        {
            byte[] bytes = encoding.GetBytes(message);
            client.GetStream().Write(bytes, 0, bytes.Length);
        }
    }

    public class AppServer
    {
        ServerConfig config;
        ILog log;
        TcpListener listener;
        Encoding encoding;

        public event RequestHandler<AppSession, StringRequestInfo> NewRequestReceived;

        public bool Setup(ConfigurationSource rootConfig, ServerConfig config, ILogFactory logFactory = null)
        {
            this.config = config;
            encoding = Encoding.GetEncoding(config.TextEncoding ?? "utf-8");
            log = logFactory == null ? null : logFactory.GetLog(config.Name ?? GetType().Name);
            return true;
        }

        public bool Start()
        {
            // The listener is always TCP on every address, and Mode, MaxConnectionNumber, the
            // keep-alive settings and the sending settings are never read. SuperSocket honours
            // these settings, UDP mode included.
            listener = new TcpListener(IPAddress.Any, config.Port);
            listener.Start(config.ListenBacklog > 0 ? config.ListenBacklog : 100);
            log?.Info("Listening on port " + config.Port);
            Task.Run(Accept);
            return true;
        }

        public void Stop()
        {
            listener?.Stop();
        }

        async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Receive(client));
            }
        }

        void Receive(TcpClient client)
        {
            var session = new AppSession(client, encoding);
            using (client)
            using (var reader = new StreamReader(client.GetStream(), encoding))
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        int space = line.IndexOf(' ');
                        // Only the first word of the line reaches handlers. SuperSocket's
                        // StringRequestInfo also carries the rest of the line as Body and
                        // Parameters.
                        NewRequestReceived?.Invoke(session, new StringRequestInfo(space < 0 ? line : line.Substring(0, space)));
                    }
                }
                catch (Exception e)
                {
                    log?.Error("Session " + session.RemoteEndPoint + " closed", e);
                }
            }
        }
    }
}
