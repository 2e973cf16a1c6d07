/*
 * Blocking TCP server that accepts clients on one thread and serves them with a fixed pool of ten
 * worker threads. Start runs the accept loop on the caller's thread. Each accepted socket is
 * wrapped in a TorrozaTCPClientHandler, which gets the server's single MemoryCache and the
 * caller's ITcpServerTaskProcessor. The handler is then put on a TorrozaTCPClientConnectionPool,
 * from which TorrozaTCPClientProcessor workers take it. Stop, called from another thread, clears
 * the running flag and stops the listener, which ends the blocked accept. Start then stops the
 * workers and closes every queued client before returning.
 */
#region Usings
using System;
using System.Text;
using System.Linq;
using System.Collections.Specialized;
using System.Net.Sockets;
using System.Timers;

using ServiceStack.Logging;
using ServiceStack;

using System.Runtime.Caching;

using Norvitro.DataPlatform.API;
#endregion

namespace  Norvitro.Utils.TCP.SynchronizedTCPServer
    {
    public class TorrozaSynchronizedTCPServer
    {
        #region Variables
        //Carraige return in ASCII
        public const byte CR = 0x0D;
        //Line Feed in ASCII
        public const byte LF = 0x0A;

        private const int DEFAULT_CONNECTION_BACKLOG = 1000;
        private const int DEFAULT_TCPBUFFERSIZE = 16384;
        private const int DEFAULT_MAXCLIENTS = 1000;

        private Encoding _encoding;
        private TcpListener _listener;
        private int _maxClients;
        private int _bufferSize;
        private int _connectionBackLog;
        private MemoryCache _cache;

        private int _port { get; set; }
        private byte[] _terminatingChars { get; set; }

        public byte[] DEFAULT_TERMINATING_CHARS = new byte[] { CR, LF };
        #endregion

        #region Constructors & destructors    
        /// <summary>
        /// Only stores settings and builds the listener and cache; nothing listens until Start. A
        /// null terminatingCharacters selects CR LF, and the handlers compare the first two bytes
        /// of whatever array is given, so a custom terminator needs at least two bytes.
        /// </summary>
        public TorrozaSynchronizedTCPServer(int port, Encoding encoding, int bufferSize = DEFAULT_TCPBUFFERSIZE, int maxClients = DEFAULT_MAXCLIENTS, byte[] terminatingCharacters = null, int nbConnectionBacklog = DEFAULT_CONNECTION_BACKLOG)
        {
            _port = port;
            _bufferSize = bufferSize;
            _maxClients = maxClients;
            _terminatingChars = terminatingCharacters;
            _connectionBackLog = nbConnectionBacklog;
            _encoding = encoding;

            if (terminatingCharacters == null)
                _terminatingChars = DEFAULT_TERMINATING_CHARS;
            else
                _terminatingChars = terminatingCharacters;

            
            // The port-only TcpListener constructor binds to every local IPv4 address.
            _listener = new TcpListener(_port);

            // create the cache
            NameValueCollection configuration = new NameValueCollection();
            configuration.Add("cacheMemoryLimitMegabytes", "200");
            // One cache shared by every handler this server creates; answers are keyed on the
            // message text.
            _cache = new MemoryCache("TCPServerCache",null);
        }
        #endregion

        /// <summary>
        /// Volatile because Stop writes it from another thread while Start's loop reads it.
        /// </summary>
        private volatile bool _isRunning = true;

        #region Methods

        public void Start(ITcpServerTaskProcessor processor)
        {
            TorrozaTCPClientConnectionPool clientPool = new TorrozaTCPClientConnectionPool();
            TorrozaTCPClientProcessor tcpTasksProcessor = new TorrozaTCPClientProcessor(clientPool,10);          

            // Workers run before the first accept, so a queued client is read as soon as it is
            // added.
            tcpTasksProcessor.Start();

            try
            {
                while(_isRunning)
                {
                // Start is issued on every pass, ahead of the accept that blocks this thread until
                // a client connects or Stop closes the listener.
                _listener.Start(_connectionBackLog);
                Console.WriteLine("TorrozaSynchronizedTCPServer::Start: Listening for a connection...");
                // if a client has connected
                // create a handler for this client
                TcpClient clientSocket = _listener.AcceptTcpClient();
                if (clientSocket != null)
                    {
                    clientSocket.NoDelay = true; // Do not buffer packets. Send the packets directy whenever there is some data.
                    clientSocket.LingerState = new System.Net.Sockets.LingerOption(true, 250);
                    clientSocket.ReceiveBufferSize = this._bufferSize;
                    clientSocket.SendBufferSize = this._bufferSize;


                    clientSocket.Client.NoDelay = true;
                    clientSocket.Client.LingerState = new System.Net.Sockets.LingerOption(true, 250);
                    clientSocket.Client.ReceiveBufferSize = this._bufferSize;
                    clientSocket.Client.SendBufferSize = this._bufferSize;

                    TorrozaTCPClientHandler client = new TorrozaTCPClientHandler(clientSocket, _terminatingChars, _encoding, _bufferSize);
                    // The handler sized its buffer from _bufferSize (8192 if that is 1 or less)
                    // and set the socket's receive size to match, so this grows the buffer only
                    // when the socket still reports a larger receive size.
                    if (clientSocket.ReceiveBufferSize > client.Buffer.Length)
                        {
                        // reset the buffer
                        Console.WriteLine("TorrozaSynchronizedTCPServer::Start: Client Handler buffer resized to:" + clientSocket.ReceiveBufferSize);
                        client.Buffer = new byte[clientSocket.ReceiveBufferSize];
                        }
                    // Cache and processor must be set before the handler is queued, since a worker
                    // may read and answer it right after AddToQueue.
                    client.Cache = _cache;
                    client.TaskProcessor = processor;
                    // add the client to the queue
                    clientPool.AddToQueue(client);

                    Console.WriteLine("TorrozaSynchronizedTCPServer::Start: Client connected. IP={1}. Total Connections={0}",clientPool.Count,clientSocket.Client.RemoteEndPoint.ToString());
                    }
                }
            } 
            catch (Exception e)
            {
                Console.WriteLine("TorrozaSynchronizedTCPServer::Start: error: {0}", e.Message);
                // an error while running ends the server and is the caller's to see; the one
                // Stop causes in the waiting accept is not
                if (_isRunning)
                    throw;
            }
            finally
            {
                // Runs on both normal and error exit; stopping the processor joins every worker
                // and then closes each client still queued.
                _listener.Stop();
                tcpTasksProcessor.Stop();
            }
        }

        public void Stop()
        {
            // Set before the listener stops, so the SocketException this raises in Start's accept
            // is not rethrown.
            _isRunning = false;
            // wakes the accept the loop waits in
            _listener.Stop();

        }
        #endregion
        
    }
}
