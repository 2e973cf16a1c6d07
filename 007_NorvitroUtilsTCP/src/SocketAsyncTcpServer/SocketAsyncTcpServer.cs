using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

using System.Threading;
using System.Collections.Concurrent;
using System.Runtime.Caching;
using Norvitro.DataPlatform.API;

namespace Norvitro.Utils.TCP.SocketAsyncTcpServer
{
    /// <summary>
    /// Delegate type matching the signature of SocketAsyncToken.ProcessData.
    /// </summary>
    internal delegate bool ProcessData(SocketAsyncEventArgs args);

    /// <summary>
    /// Represents a connection with a client.
    /// </summary>
    public class SocketAsyncToken : IDisposable
    {
        /// <summary>
        /// The socket to talk to the client
        /// </summary>
        private Socket _connection;

        /// <summary>
        /// The character strings incoming from connected clients
        /// </summary>
        private StringBuilder _sb;

        private List<byte> _bufferIncoming;
        private int _currentIndex;

        private Encoding _encoding;

        /// <summary>
        /// The terminating characters
        /// </summary>
        private char[] _terminatingChars = { '\r', '\n' };

        /// <summary>
        /// The terminating string
        /// </summary>
        private string _terminatingString;

        /// <summary>
        /// The search pattern
        /// </summary>
        private string _searchPattern;

        // caching
        MemoryCache _cache;
        int _cacheDuration;
        TimeSpan _cacheTimespan;

        private ITcpServerTaskProcessor _processor;


        /// <summary>
        /// Initializes a new instance of the SocketAsyncToken class.
        /// </summary>
        /// <param name="connection">The connection to use.</param>
        /// <param name="bufferSize">The expected best buffer size to use.</param>
        /// <param name="encoding">The character encoding to use</param>
        public SocketAsyncToken(Socket connection, int bufferSize, Encoding encoding, ITcpServerTaskProcessor processor, MemoryCache cache, int cacheDuration)
        {
            _connection = connection;
            _encoding = encoding;
            _sb = new StringBuilder();
            _processor = processor;
            _bufferIncoming = new List<byte>();


            _cache = cache;
            _cacheDuration = cacheDuration;
            _cacheTimespan = TimeSpan.FromMilliseconds(_cacheDuration);

            // Builds the terminator string "\r\n" from the terminator characters.
            for (int i = 0; i <= _terminatingChars.Length - 1; i++)
            {
                _terminatingString += _terminatingChars[i];
            }
            // A lookbehind split keeps the terminator on the end of each complete line, so a piece
            // without it is a partial line.
            _searchPattern = @"(?<=" + _terminatingString + ")";
        }

        /// <summary>
        /// Gets the socket for performing communication to the client.
        /// </summary>
        public Socket Connection
        {
            get { return _connection; }
        }

        /// <summary>
        /// Handles the processing of the token's buffer space after a completion event.
        /// </summary>
        /// <param name="args">The SocketAsyncEventArgs associated with the completion event.</param>
        /// <returns>True when complete lines were answered and the answers bound as the send buffer.</returns>
        public bool ProcessData(SocketAsyncEventArgs args)
        {
            // The buffered text is taken and the buffer cleared before splitting; a partial line
            // is appended back below to wait for the rest of it.
            string UserSentString = _sb.ToString();

            _sb.Length = 0;
            _currentIndex = 0;
            StringBuilder answers = new StringBuilder();

            if(UserSentString.HasValue())
            {
                string[] splits = Regex.Split(UserSentString, _searchPattern);
                for (int i = 0; i <= splits.Length - 1; i++)
                {
                    // Only pieces ending in the terminator are answered, in their order.
                    if(splits[i].HasValue() && splits[i].Contains(_terminatingString))
                    {
                        splits[i] = splits[i].Replace(_terminatingString, string.Empty);
                        string outgoing = "";

                        if(IsCacheEnabled())
                        {
                            // A missing cache entry comes back as null, which HasValue treats as
                            // empty, sending the request to the processor.
                            outgoing = (string)_cache.Get(splits[i]);
                        }

                        if (_cacheDuration <= 0 || !outgoing.HasValue())
                        {
                            outgoing = _processor.ProcessMessage(splits[i]);
                            if (IsCacheEnabled())
                            {
                                CacheItemPolicy policy = GetCachePolicy();

                                // Add the data to the cache.
                                _cache.Set(splits[i], outgoing, policy);
                            }
                        }

                        Console.WriteLine("Received: \"{0}\". The server has read {1} bytes.",
                                splits[i], splits[i].Length);

                        answers.Append(outgoing);
                    }
                    else if (splits[i].HasValue())
                    {
                        _sb.Append(splits[i]);
                    }
                }
            }
            if (answers.Length == 0)
                return false;
            // Answers are encoded with the configured encoding, the one SetData decodes with.
            byte[] outgoingBytes = _encoding.GetBytes(answers.ToString());
            args.SetBuffer(outgoingBytes, 0, outgoingBytes.Length);
            return true;
        }

        private CacheItemPolicy GetCachePolicy()
        {
            return new CacheItemPolicy()
            {
                UpdateCallback = new CacheEntryUpdateCallback(CacheItemRemoved),
                AbsoluteExpiration = DateTimeOffset.UtcNow.AddMilliseconds(_cacheDuration)
            };
        }
        
        private void CacheItemRemoved(CacheEntryUpdateArguments e)
        {
            // Once the client has left, the entry is not refreshed and drops out of the cache.
            if ((e.RemovedReason == CacheEntryRemovedReason.Expired || e.RemovedReason == CacheEntryRemovedReason.Removed) && _connection.Connected)
            {
                string key = e.Key;
                string data = _processor.ProcessMessage(key);

                // The callback calls the processor on the cache's own thread, with no requestor.
                e.UpdatedCacheItem = new CacheItem(key, data);
                e.UpdatedCacheItemPolicy = GetCachePolicy();
            }
        }

        /// <summary>
        /// Appends the data received in the event args to the incoming string.
        /// </summary>
        /// <param name="args">The SocketAsyncEventArgs holding the received bytes.</param>
        public void SetData(SocketAsyncEventArgs args)
        {
            int bytesTransferred = args.BytesTransferred;
            // Incoming bytes are decoded with the encoding the token was given.
            _sb.Append(_encoding.GetString(args.Buffer, args.Offset, bytesTransferred));
            _currentIndex += bytesTransferred;
        }

        
        public void Dispose()
        {
            try
            {
                // Shutdown can throw if the peer already closed; Close in finally still releases
                // the socket.
                _connection.Shutdown(SocketShutdown.Send);
            }
            catch (Exception) 
            {           }
            finally                   
            {
                _connection.Close();
            }
        }

        private bool IsCacheEnabled()
        {
            return _cacheDuration > 0 && _cache != null;
        }
    }

    /// <summary>
    /// Represents a collection of reusable SocketAsyncEventArgs objects.
    /// </summary>
    public class SocketAsyncEventArgsPool
    {
        /// <summary>
        /// Pool of reusable SocketAsyncEventArgs objects.
        /// </summary>
        private Stack<SocketAsyncEventArgs> _pool;

        /// <summary>
        /// Initializes a new instance of the SocketAsyncEventArgsPool class
        /// </summary>
        /// <param name="capacity">The maximum number of connections the server will accept.</param>
        public SocketAsyncEventArgsPool(int capacity)
        {
            // Capacity only presizes the stack; the constructor of the server fills it with one
            // args object per allowed connection.
            this._pool = new Stack<SocketAsyncEventArgs>(capacity);
        }

        /// <summary>
        /// Removes a SocketAsyncEventArgs instance from the pool.
        /// </summary>
        /// <returns>The returned SocketAsyncEventArgs instance.</returns>
        internal SocketAsyncEventArgs Pop()
        {
            // Pop returns null instead of throwing when every args object is in use.
            lock (this._pool)
            {
                if (this._pool.Count > 0)
                {
                    return this._pool.Pop();
                }
                return null;
            }
        }

        /// <summary>
        /// Add an EventArg object to the pool.
        /// </summary>
        /// <param name="item">The SocketAsyncEventArgs to add to the pool.</param>
        internal void Push(SocketAsyncEventArgs item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("Items added to a SocketAsyncEventArgsPool cannot be null");
            }

            lock (this._pool)
            {
                this._pool.Push(item);
            }
        }
    }

    /// <summary>
    /// This encapsulates the socket implementation for the ASync Tcp Server.
    /// </summary>
    public class SocketAsyncTcpServer
    {
        /// <summary>
        /// Taken when the server starts and released when it stops, from any thread.
        /// </summary>
        private static Semaphore _mutex = new Semaphore(1, 1);

        /// <summary>
        /// Listener socket
        /// </summary>
        private Socket _listenSocket;

        /// <summary>
        /// Buffer size to use for each connection
        /// </summary>
        private int _bufferSize;

        /// <summary>
        /// The total number of active connections
        /// </summary>
        private int _nbConnectedSockets;

        /// <summary>
        /// The maximum number of connections the server will accept.
        /// </summary>
        private int _maxConnections;

        /// <summary>
        /// The character encoding to use.
        /// </summary>
        private Encoding _encoding;

        /// <summary>
        /// Pool of buffers to read and write to sockets.
        /// </summary>
        private SocketAsyncEventArgsPool _readWritePool;

        /// <summary>
        /// A semaphore that prevents more than a specified number of clients from accessing the server at a time.
        /// </summary>
        private Semaphore _semaphoreAcceptedClients;

        /// <summary>
        /// The L2 cache.
        /// </summary>
        MemoryCache _cache;
        /// <summary>
        /// A value of zero or less turns caching off in every token.
        /// </summary>
        int _cacheDuration = 0;

        /// <summary>
        /// The request processor
        /// </summary>
        private ITcpServerTaskProcessorBuilder<ITcpServerTaskProcessor> _processorBuilder;

        /// <summary>
        /// Initializes a new instance of the SocketAsyncTcpServer
        /// </summary>
        /// <param name="maxConnections">The maximum number of connections to be managed.</param>
        /// <param name="bufferSize">The buffer size.</param>
        /// <param name="encoding">The character encoding to use.</param>
        public SocketAsyncTcpServer(int maxConnections, int bufferSize, Encoding encoding, ITcpServerTaskProcessorBuilder<ITcpServerTaskProcessor> builder, MemoryCache cache, int cacheDurationMs)
        {
            this._maxConnections = maxConnections;
            this._bufferSize = bufferSize;
            this._encoding = encoding;
            this._processorBuilder = builder;


            // allocate a pool of SocketAsyncEventArgs
            this._readWritePool = new SocketAsyncEventArgsPool(_maxConnections);
            // initialize the semaphores
            this._semaphoreAcceptedClients = new Semaphore(_maxConnections, _maxConnections);


            // for database cache
            this._cache = cache;
            this._cacheDuration = cacheDurationMs;

            for (int i = 0; i < _maxConnections; i++)
            {
                SocketAsyncEventArgs readWriteEventArg = new SocketAsyncEventArgs();
                // Each args object gets its own buffer of the configured size, reused for every
                // receive on its connection.
                readWriteEventArg.SetBuffer(new byte[_bufferSize], 0, _bufferSize);
                readWriteEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(OnIOCompleted);
                _readWritePool.Push(readWriteEventArg);
            }
        }

        /// <summary>
        /// Starts the asynchronous TCP server.
        /// </summary>
        /// <param name="port">The port to use.</param>
        public void Start(int port)
        {
            IPAddress[] addresses = Dns.GetHostEntry(Environment.MachineName).AddressList;
            // The server listens on the last address the host name resolves to, or on every IPv6
            // address with dual mode when that one is IPv6.
            IPEndPoint endpoint = new IPEndPoint(addresses[addresses.Length - 1], port);

            _listenSocket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            _listenSocket.ReceiveBufferSize = _bufferSize;
            _listenSocket.SendBufferSize = _bufferSize;
            _listenSocket.NoDelay = true;
            _listenSocket.LingerState = new LingerOption(false, 2);

            if (endpoint.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // IPv6Only off lets the IPv6 socket also accept IPv4 clients.
                _listenSocket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
                _listenSocket.Bind(new IPEndPoint(IPAddress.IPv6Any, endpoint.Port));
            }
            else
            {
                _listenSocket.Bind(endpoint);
            }

            // SERVER IS LIT - Start listening!
            _listenSocket.Listen(_maxConnections);

            // post accepts on the listening socket
            StartAccept(null);
            
            // Blocks the starting thread on the static semaphore after listening begins.
            _mutex.WaitOne();
        }

        /// <summary>
        /// Begins an asynchronous request to accept an incoming connection.
        /// </summary>
        /// <param name="acceptEventArg">The context object to use when issuing the accept operation on the server's listening socket.</param>
        private void StartAccept(SocketAsyncEventArgs acceptEventArg)
        {
            if (acceptEventArg == null)
            {
                acceptEventArg = new SocketAsyncEventArgs();
                acceptEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(OnAcceptCompleted);
            }
            else
            {
                // Socket must be cleared since the context object is being reused
                acceptEventArg.AcceptSocket = null;
            }

            // Blocks the accept loop while the connection limit is reached, until a client is
            // closed and releases a slot.
            _semaphoreAcceptedClients.WaitOne();
            // A false return means the accept finished synchronously and its completion event will
            // not fire, so it is handled here.
            if (!_listenSocket.AcceptAsync(acceptEventArg))
            {
                this.ProcessAccept(acceptEventArg);
            }
        }

        internal void Stop()
        {
            _listenSocket.Close();
            _mutex.Release();
        }

        /// <summary>
        /// Close the connection with the client
        /// </summary>
        /// <param name="e">the context associated with the client's connection to close</param>
        private void CloseClientSocket(SocketAsyncEventArgs e)
        {
            SocketAsyncToken token = e.UserToken as SocketAsyncToken;
            CloseClientSocket(token, e);
        }

        private void CloseClientSocket(SocketAsyncToken token, SocketAsyncEventArgs e)
        {
            // do a shutdown before you close the socket
            token.Dispose();

            // make sure the new Connection can come in
            _semaphoreAcceptedClients.Release();
            // The count is read again for the message without synchronization, so the printed
            // number can be off under concurrency.
            Interlocked.Decrement(ref _nbConnectedSockets);
            Console.WriteLine("A client has been disconnected from the server. There are {0} clients connected to the server", _nbConnectedSockets);

            // Free the SocketAsyncEventArg so they can be reused by another client
            _readWritePool.Push(e);
        }

        private void OnAcceptCompleted(object sender, SocketAsyncEventArgs e)
        {
            ProcessAccept(e);
        }

        /// <summary>
        /// This method is called whenever a receive or send operation is completed on a socket 
        /// </summary>
        /// <param name="sender">SocketAsyncEventArg associated with the completed send/receive operation.</param>
        /// <param name="e"></param>
        private void OnIOCompleted(object sender, SocketAsyncEventArgs e)
        {

            // determine which type of operation just completed and call the associated handler
            switch (e.LastOperation)
            {
                case SocketAsyncOperation.Receive:
                    ProcessReceive(e);
                    break;
                case SocketAsyncOperation.Send:
                    ProcessSend(e);
                    break;
                default:
                    throw new ArgumentException("The last operation completed on the socket was not a receive or send");
            }

        }

        /// <summary>
        /// This method is invoked when an asynchronous accept operation completes.
        /// If the accept was successful, a SocketAsyncEventArgs is configured for receive 
        /// and the client connection is managed. Otherwise, the error is handled.
        /// In either case, the server then listens for another incoming connection.
        /// </summary>
        /// <param name="e">The context object describing the accept operation that completed.</param>
        private void ProcessAccept(SocketAsyncEventArgs e)
        {
            // Retrieve the socket for the accepted client.
            Socket socket = e.AcceptSocket;
            try
            {
                if (e.SocketError == SocketError.Success && socket.Connected)
                {
                    SocketAsyncEventArgs readWriteEventArgs = _readWritePool.Pop();

                    if (readWriteEventArgs != null) // Null if the connection count is at the maximum
                    {
                        // Each connection gets its own processor instance from the builder.
                        readWriteEventArgs.UserToken = new SocketAsyncToken(socket, _bufferSize, _encoding,_processorBuilder.CreateInstance(), _cache, _cacheDuration);

                        Interlocked.Increment(ref _nbConnectedSockets);
                        Console.WriteLine("Client connection accepted. There are {0} clients connected to the server",
                            _nbConnectedSockets);

                        // As soon as the client is connected/accepted, post a receive from it
                        if (!socket.ReceiveAsync(readWriteEventArgs))
                        {
                            this.ProcessReceive(readWriteEventArgs);
                        }
                    }
                    else
                    {
                        Console.WriteLine("Client Connection Refused. There are no more available sockets to allocate.");
                    }

                    // Accept the next incoming connection
                    StartAccept(e);
                }
                else if (e.SocketError != SocketError.OperationAborted)
                {
                    // A failed accept gives its slot back and the next accept is posted; after
                    // Stop (OperationAborted) none is.
                    CloseAcceptedSocket(socket);
                    StartAccept(e);
                }
            }
            catch (SocketException ex)
            {
                Console.WriteLine("Error when processing data received from {0}:\r\n{1}", socket?.RemoteEndPoint, ex.ToString());
                CloseAcceptedSocket(socket);
            }
            catch (Exception ex)
            {
                CloseAcceptedSocket(socket);
                Console.WriteLine(ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Closes a socket the accept args hold, which has no token, and gives its slot back.
        /// </summary>
        private void CloseAcceptedSocket(Socket socket)
        {
            if (socket != null)
                socket.Close();
            _semaphoreAcceptedClients.Release();
        }

        /// <summary>
        /// This method is called if there is a socket error
        /// </summary>
        /// <param name="e">The context object describing the accept operation that completed.</param>
        private void ProcessError(SocketAsyncEventArgs e)
        {
            SocketAsyncToken token = e.UserToken as SocketAsyncToken;
            IPEndPoint localEp = token.Connection.LocalEndPoint as IPEndPoint;

            this.CloseClientSocket(token, e);
            Console.WriteLine("Socket error {0} on endpoint {1} during {2}.", (Int32)e.SocketError, localEp, e.LastOperation);
        }

        /// <summary>
        /// This method is invoked when an asynchronous receive operation completes.
        /// If the remote host closed the connection, then the socket is closed. 
        /// If data was received then the data is sent back to the client.
        /// </summary>
        /// <param name="e">The context object describing the receive operation that completed.</param>
        private void ProcessReceive(SocketAsyncEventArgs e)
        {
            if (e.BytesTransferred > 0)
            {
                if (e.SocketError == SocketError.Success)
                {
                    // Get the sent data.
                    SocketAsyncToken token = e.UserToken as SocketAsyncToken;

                    token.SetData(e);
                    Socket socket = token.Connection;

                    // Answers once the socket has no more bytes waiting; otherwise keeps receiving
                    // so a request split over several reads is joined first.
                    if (socket.Available == 0)
                    {
                        // Check if the sent message is terminated. If yes, then bind the outgoing buffer.
                        // Outgoing buffer is stored on the event args allowing us to capture our answer.
                        if (!token.ProcessData(e))
                        {
                            // No complete line yet. Continue receive.
                            if (!socket.ReceiveAsync(e))
                            {
                                this.ProcessReceive(e);
                            }
                        }
                        // The send uses the buffer that ProcessData set; the same args object then
                        // goes on to the next receive.
                        else if (!socket.SendAsync(e))
                        {
                            this.ProcessSend(e);
                        }
                    }
                    else
                    {
                        // An entire line hasn't been sent yet. Continue receive.
                        if (!socket.ReceiveAsync(e))
                        {
                            this.ProcessReceive(e);
                        }
                    }
                }
                else
                {
                    this.ProcessError(e);
                }
            }
            else
            {
                // Zero bytes means the client closed its end.
                CloseClientSocket(e);
            }
        }

        /// <summary>
        /// This method is invoked when an asynchronous send operation completes.  
        /// The method issues another receive on the socket to read any additional 
        /// data sent from the client.
        /// </summary>
        /// <param name="e"></param>
        private void ProcessSend(SocketAsyncEventArgs e)
        {
            if (e.SocketError == SocketError.Success)
            {
                SocketAsyncToken token = e.UserToken as SocketAsyncToken;

                // read the next bit of data sent from the client, into a receive buffer again
                e.SetBuffer(new byte[_bufferSize], 0, _bufferSize);
                if (!token.Connection.ReceiveAsync(e))
                {
                    this.ProcessReceive(e);
                }
            }
            else
            {
                this.ProcessError(e);
            }
        }
    }
}
