/*
 * Asynchronous TCP server that keeps a fixed array of TorrozaTCPstate slots and turns the bytes
 * clients send into MessageArrived events. Start opens the listener and begins a
 * BeginAcceptTcpClient chain. Each accepted socket is placed in the first slot without a connected
 * client and gets its own BeginRead chain through ReadMore. ReadMore hands each read to
 * FindMessage, which cuts messages on a two-byte terminator (CR LF by default) and keeps partial
 * data in the slot between reads. Subscribers answer through the SendMessage overloads. A timer
 * clears disconnected slots every ten seconds, and Stop closes the listener and every slot.
 */
#region Usings

using System;
using System.Net;
using System.IO;
using System.Text;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using System.Collections.Generic;

using ServiceStack.Logging;
using ServiceStack;
#endregion

namespace Norvitro.Utils.TCP
    {
    public class TorrozaTCPServer
        {

        #region Variables
 
        // backlog of pending connections for the tcp listener
        private const int TCP_LISTENER_BACKLOG = 100;
        // number of empty buffer reads before we clear the tcp state
        private const int TCP_STATE_EMPTY_BUFFER_READS = 5;
        // interval for cleaning stale clients
        private const int CLEAR_TCP_STATE_INTERVAL = 10000;
        // interval to update heartbeat time
        private const int HEARTBEAT_INTERVAL = 500;
        // default buffer size
        private const int DEFAULT_TCPBUFFERSIZE = 16384;
        //Carraige return in ASCII
        private const byte CR = 0x0D;
        //Line Feed in ASCII
        private const byte LF = 0x0A;

        private TcpListener tcpListener = null;

        // All incoming requests are trimmed on these characters. In between
        // messages they create unwanted strings. So we strip them from the incoming string
        private Char[] trim = new char[] { '\0', '\r', '\n' };
        /// <summary>
        /// Used only to decide whether a read held nothing but NUL bytes.
        /// </summary>
        private Char[] trimZero = "\0".ToCharArray();

        // clean clients timer
        private System.Timers.Timer cleanClientsTimer = null;
        // AsyncCallback method
        private AsyncCallback asyncCallback = null;
        // tcp client connection list
        private TorrozaTCPstate[] tcpStates = null;
        /// <summary>
        /// The constructor replaces this value, so the slot count is always the maxClients
        /// argument; GetConnectionIndex wraps to 0 after maxClients - 1.
        /// </summary>
        private int maxClients = 10000;

        // buffer size of the tcp client
        private int bufferSize = DEFAULT_TCPBUFFERSIZE;


        public static ManualResetEvent tcpClientConnected = new ManualResetEvent(false);

        #endregion

        #region Properties

		// the log
        private ILog log = null; 
        
        /// <summary>
        /// Expected to hold exactly two bytes; FindMessage restores CR LF whenever it is null or of
        /// another length.
        /// </summary>
        public byte[] TerminatingChar { get; set; }

        /// <summary>
        /// Counts calls to GetConnectionIndex, including every slot probe during an accept or a
        /// send, not just accepted clients. On reaching UInt64.MaxValue it restarts at 0, and
        /// TotalConnectionsCycles grows by one.
        /// </summary>
        public ulong TotalConnections { get; set; }
        public long TotalConnectionsCycles { get; set; }


        #endregion
        /// <summary>
        /// When true, a message that fails to decode, or whose event handler throws, is followed by
        /// an isError event with a fixed text.
        /// </summary>
        public bool SendErrorMessageOnError { get;set;}
        #region Delegates and Events
        /// <summary>
        /// Subscribers get the client's TcpClient, so they can answer through SendMessage, and the
        /// slot's JsonServiceClient bound to the base URI.
        /// </summary>
        public delegate void MessageArrivedHandler(object sender, JsonServiceClient client, TorrozaTCPServer tcp, TorrozaTCPeventArgs e);

        /// <summary>
        /// Raised on the read-callback thread. That client's next BeginRead is issued only after
        /// every subscriber returns, so a slow subscriber delays the client's later messages.
        /// </summary>
        public event MessageArrivedHandler MessageArrived;

        #endregion

        #region Properties

        public string BaseURI { get; set; }
        public int Port { get; set; }
        public Encoding Encoding { get; set; }
        public bool IsNewlineTerminated { get; set; }
        public bool RemoveClientAfterSend { get; set; }
        /// <summary>
        /// Set to the current time on each HeartbeatTimer tick; the constructor creates that timer
        /// but does not start it, so until then this keeps the construction time.
        /// </summary>
        public DateTime HeartbeatTime { get; set; }
        public System.Timers.Timer HeartbeatTimer { get; set; }




        #endregion
        #region Constructors

        /// <summary>
        /// All maxClients slots are built up front, each with a read buffer of bufferSize and its
        /// own JsonServiceClient for baseURI. The cleanup timer starts here, before Start.
        /// </summary>
        public TorrozaTCPServer(string baseURI, int maxClients = 1024, int bufferSize = DEFAULT_TCPBUFFERSIZE)
            {

            // create the log
            log = LogManager.LogFactory.GetLogger("Torroza TCP Server");

            //set the default buffer size for incoming data
            this.bufferSize = bufferSize;

            // save the max clients
            this.maxClients = maxClients;

            // create the tcp states
            tcpStates = new TorrozaTCPstate[maxClients];
            for (int i = 0; i < maxClients; i++)
                {
                // myPosition records the slot's index in tcpStates.
                tcpStates[i] = new TorrozaTCPstate(baseURI, bufferSize) { myPosition = i };
                }


            Encoding = Encoding.UTF8;
            IsNewlineTerminated = true;
            RemoveClientAfterSend = false;
            SendErrorMessageOnError = false; 


            // create a timer to clean up stale tcp states
            cleanClientsTimer = new System.Timers.Timer(CLEAR_TCP_STATE_INTERVAL);
            cleanClientsTimer.Elapsed += new ElapsedEventHandler(cleanClientsTimer_Elapsed);
            cleanClientsTimer.Start();


            SetDefaultTerminatingChar();

            asyncCallback = new AsyncCallback(ProcessAsyncConnect);

            // set the default heartbeat time
            this.HeartbeatTime = DateTime.Now;
            // set up a timer to monitor the heartbeat
            HeartbeatTimer = new System.Timers.Timer(HEARTBEAT_INTERVAL);
            HeartbeatTimer.Elapsed += new ElapsedEventHandler(HeartbeatTimer_Elapsed);


            log.InfoFormat("TorrozaTCPServer::():  Server created: maxclients:{0}", maxClients);

            }
        #endregion

        #region Public Methods
        /// <summary>
		/// Start the TCP Listener and attach now connection handling
		/// </summary>
		public void Start()
            {
            // Port must be set before Start; zero or less returns without listening. A listener
            // failure is logged and swallowed, so Start does not throw for it.
            if (Port <= 0)
            {
                return;
            }
            try
            {
                log.InfoFormat("TorrozaTCPServer::Start: Server started on {0}:{1}", IPAddress.Any, Port);
                // Create the listener
                // start the listener
                tcpListener = new TcpListener(IPAddress.Any, Port );
               
                // Up to 100 pending connections may wait to be accepted.
                tcpListener.Start(TCP_LISTENER_BACKLOG);

                // start the asynchronous connection process
                StartAccept(tcpListener);
            }
            catch (Exception e)
            {
                log.Error("TorrozaTCPServer::Start: exception starting tcp server" + Environment.NewLine + e.Message);
                return;
            }
            }

        private void StartAccept(TcpListener listener)
        {
            log.Info("TorrozaTCPServer::StartAccept: TCP listener is listening for connections...");
            // One accept is outstanding at a time; ProcessAsyncConnect issues the next one after
            // placing the current client.
            listener.BeginAcceptTcpClient(asyncCallback, listener);
        }

        /// <summary>
        /// Process incoming connections
        /// </summary>
        /// <param name="asyncResult"></param>
        private void ProcessAsyncConnect(IAsyncResult asyncResult)
            {
            // get the listener from the async object
            TcpListener listener = (TcpListener)asyncResult.AsyncState;
            TcpClient client = null;
            try
            {

                client = listener.EndAcceptTcpClient(asyncResult);
                client.NoDelay = true; // Do not buffer packets. Send the packets directy whenever there is some data.
                client.LingerState = new System.Net.Sockets.LingerOption(true, 250);
                client.ReceiveBufferSize = this.bufferSize;
                client.SendBufferSize = this.bufferSize;


                client.Client.NoDelay = true;
                client.Client.LingerState = new System.Net.Sockets.LingerOption(true, 250);
                client.Client.ReceiveBufferSize = this.bufferSize;
                client.Client.SendBufferSize = this.bufferSize;

                // Every accept scans from slot 0 and takes the first slot whose client is null or
                // no longer connected. With 3 slots where 0 and 1 are connected, slots 0, 1 and 2
                // are probed and slot 2 is used with attempts = 2. If all three are connected,
                // attempts reaches 3 and the client is refused.
                int connectionIndex = -1;
                int attempts = 0;
                do
                {
                    connectionIndex = GetConnectionIndex(connectionIndex);
                }
                while (tcpStates[connectionIndex].client != null && tcpStates[connectionIndex].client.Connected && ++attempts < tcpStates.Length);
                if (attempts == tcpStates.Length)
                    throw new InvalidOperationException("every connection slot holds a connected client");


                string remoteIP = client.Client.RemoteEndPoint.ToString();
                log.InfoFormat("TorrozaTcpServer::ProcessAsycCallback. Incoming connection client:{1}  CurrentConnectionIndex:\t{0}", connectionIndex, remoteIP);

                // Clear closes whatever socket the slot held before and empties its pending bytes,
                // so nothing from the previous client carries over.
                tcpStates[connectionIndex].Clear();
                tcpStates[connectionIndex].client = client;
                tcpStates[connectionIndex].remoteIP = remoteIP;

                // if the incoming tcp client data size is larger than
                // our default buffer size then we need to resize
                if (client.ReceiveBufferSize > tcpStates[connectionIndex].buffer.Length)
                {
                    // reset the buffer
                    log.Info("TorrozaTcpServer::ProcessAsycCallback. TCP Client buffer resized to " + client.ReceiveBufferSize);
                    // StartReading asks BeginRead for client.ReceiveBufferSize bytes, so the slot
                    // buffer must be at least that long.
                    tcpStates[connectionIndex].buffer = new byte[client.ReceiveBufferSize];
                }

                log.InfoFormat("TorrozaTcpServer::ProcessAsycCallback. Client connected on connection index={0}  total connections {1}", connectionIndex, TotalConnections);
                // start the read chain going
                StartReading(connectionIndex, 1);
                // call the BeginAccept method to stop the 
                // main thread from closing
                StartAccept(listener);
            }
            catch (Exception e)
            {
                log.Error("TorrozaTCPServer::ProcessAsyncCallback:  Exception:", e);
                // the client that could not be set up is dropped, and a listener that still
                // listens goes on accepting
                if (client != null)
                    client.Close();
                if (listener.Server.IsBound)
                    StartAccept(listener);
            }
        }



        /// <summary>
		/// Start reading of the incoming bytes
		/// </summary>
		/// <param name="index"></param>
		/// <param name="attemptNumber"></param>
        private void StartReading(int index, int attemptNumber = 1)
            {
            // An index out of range or an empty slot is ignored, and so is a client that no longer
            // counts as connected.
            if (index >= 0 && index < tcpStates.Length && tcpStates[index] != null)
                {

                if (tcpStates[index].client.Connected)
                    {
                    NetworkStream stream = tcpStates[index].client.GetStream();
                    // Reads go into the slot's own buffer, and the slot itself is the async state,
                    // which ReadMore uses to continue the chain for this client.
                    try
                        {

                        // start the reading process
                        stream.BeginRead(tcpStates[index].buffer, 0, tcpStates[index].client.ReceiveBufferSize, new AsyncCallback(ReadMore), tcpStates[index]);
                        }
                    catch (IOException ex)
                        {
                        log.Error("TorrozaTCPServer::StartReading: TCP client connection lost connectionIndex=" + index + " " + ex.Message);
                        // the client probably isnt there anymore. we'll just ignore them.
                        tcpStates[index].Clear();
                        }
                    catch (Exception ex)
                        {
                        log.Error("TorrozaTCPServer::StartReading: TCP client connection lost connectionIndex=" + index+ " "+ ex.Message);
                        if (tcpStates[index] != null)
                            {
                            tcpStates[index].Clear();
                            }
                        }
                    }
                }
            }

        /// <summary>
        /// Continue reading the incoming bytes
        /// </summary>
        /// <param name="result"></param>
        private void ReadMore(IAsyncResult result)
            {

            // when this AsyncCallback method is called
            // get the TCPState
            // look for the terminting character in the buffer
            // if the terminating character is there, process the message
            // if not, keep saving bytes in the buffer until the
            // terminating character is there.
            TorrozaTCPstate state = result.AsyncState as TorrozaTCPstate;
            // Stays 0 if EndRead throws, so a failed read is handled like a closed connection.
            int read = 0;
            try
                {
                read = state.client.GetStream().EndRead(result);
                }
            catch (Exception)
                {
                }
            if (read == 0)
                {
                // the client is gone
                state.Clear();
                return;
                }
            // The ASCII decode serves only the all-NUL test; messages are decoded in FindMessage
            // with the Encoding property.
            String tempString = Encoding.ASCII.GetString(state.buffer, 0, read);

            // A read of only NUL bytes is skipped, but the next read is still issued below; any
            // other read goes to FindMessage as an exact-length copy.
            if (tempString.Trim(trimZero) == String.Empty)
                {
                //  there's no data in the buffer
                }
            else
                {
                // we have incoming data, look for the terminating character
                FindMessage(state, state.buffer.Take(read).ToArray());
                }
            //Start reading again to check for more incoming bytes
            //Note:this means that between incoming messages, we may do a lot of empty reads

            try
                {
                // make sure the client is there before we try to
                // read again
                if (state != null && state.client != null && state.client.Connected)
                    {
                    // set the buffer back to zero
                    Array.Clear(state.buffer, 0, state.buffer.Length);
                    // read any bytes that are coming
                    // in the transmission
                    NetworkStream stream = state.client.GetStream();
                    if (state != null && state.client != null && state.client.Connected && stream != null)
                        {
                            // Later reads ask for the whole slot buffer, while the first read asks
                            // for ReceiveBufferSize bytes.
                            stream.BeginRead(state.buffer, 0, state.buffer.Length, new AsyncCallback(ReadMore), state);
                        }
                    else
                        {
                            log.Info("TorrozaTCPServer::ReadMore: TCP State Client is null or client disconnected.");
                        }
                    }
                else
                    {
                    if (state == null)
                        { log.Warn("TorrozaTCPServer::ReadMore:  TCP state is null"); }
                    else if (state.client == null)
                        { log.Warn("TorrozaTCPServer::ReadMore: TCP state client is null"); }
                    else if (!state.client.Connected)
                        {
                        log.Warn("TorrozaTCPServer::ReadMore: TCP state client is disconnected");
                        }
                    // something happened to this connection. Clean it up
                    if (state != null)
                        {
                            //Free memory

                        state.Clear();
                        log.Warn("TorrozaTCPServer::ReadMore: TCP state cleared");
                        }
                    }
                }
            catch (IOException)
                {
                //the client probably isnt there anymore. tell them its ok
                //to be gone, then clean up the state for this client.

                log.Error("TorrozaTCPServer::ReadMore: Client connection lost");
                if (state != null)
                    {
                    state.Clear();
                    }
                }
            catch (Exception ex)
                {
                //something unexpected happened -- punt the client
                log.Error("TorrozaTCPServer::ReadMore:  Exception in ReadMore : " + ex.Message);
                Console.WriteLine(ex.Message);
                if (state != null)
                    {
                    state.Clear();
                    }
                }
            }

        private void FindMessage(TorrozaTCPstate state, byte[] bytes)
            {

            // FindMessage calls itself on the bytes after each terminator; an empty remainder ends
            // the recursion here.
            if (bytes == null || bytes.Length == 0) return;

            // Only a two-byte terminator is supported; anything else is replaced with CR LF, and
            // IsNewlineTerminated is set.
            if (TerminatingChar == null || TerminatingChar.Length != 2)
                {
                SetDefaultTerminatingChar();
                }
         
            // Tracks whether every byte scanned so far is NUL; it only matters when no terminator
            // is found, where it decides whether the bytes are kept.
            bool isTempStringEmpty = true;
            for (int i = 0; i < bytes.Length; i++)
                {
                //Check if it contains only \0
                isTempStringEmpty = isTempStringEmpty && bytes[i] == 0;

                // the first byte of the terminator may have ended the previous read
                if (bytes[i] == TerminatingChar[1] && (i > 0 ? bytes[i - 1] : state.bufferIncoming.LastOrDefault()) == TerminatingChar[0])
                    {
                    //Exclude the terminating characters !
                    try
                        {
                        // Take(i - 1) drops the terminator pair: for "AB\r\n", i = 3 and "AB" is
                        // appended. When the CR ended the previous read, i = 0 and Take(-1) adds
                        // nothing, and TrimEnd removes the CR left in bufferIncoming.
                        state.bufferIncoming.AddRange(bytes.Take(i - 1));
                        // Pending bytes are decoded together with the Encoding property (UTF-8 by
                        // default), so a multi-byte character split across reads is joined before
                        // decoding.
                        string incoming = Encoding.GetString(state.bufferIncoming.ToArray(), 0, state.bufferIncoming.Count).TrimEnd(trim);
                        // send to any event delegates
                        OnMessageArrived(state.client, state.jsonClient, this, new TorrozaTCPeventArgs() { text = incoming });
                        state.bufferIncoming.Clear();
                        }
                    catch (Exception e)
                        {
                        // the failed message is dropped, so it does not prefix the next one
                        log.Error("TorrozaTCPServer::FindMessage: Exception:", e);
                        state.bufferIncoming.Clear();
                        if (SendErrorMessageOnError)
                        OnMessageArrived(state.client, state.jsonClient, this, new TorrozaTCPeventArgs() { isError = true, text = "Error converting TCP bytes to string" });
                        }
                    
                    // somebody is trying to send another message before the other one completes...
                    FindMessage(state, bytes.Skip(i + 1).ToArray());

                    // Each message in one read adds a recursion level, and the rest of the bytes
                    // belong to the recursive call, so this loop ends at the first terminator.
                    return;
                    }
                }

            if (!isTempStringEmpty)
                {
                // Bytes without a terminator wait in the slot's bufferIncoming for the next read;
                // a run of only NUL bytes is dropped.
                state.bufferIncoming.AddRange(bytes);
                }
            }

        /// <summary>
        /// Stop the TCP Listener
        /// </summary>
        public void Stop()
        {
            // Without a successful Start there is no listener, and no slot is cleared.
            if (tcpListener == null)
            {
                return;
            }
            try
            {
                // Stopping the listener makes the pending accept fail and ends the accept chain;
                // clearing each slot closes its socket, which ends that slot's read chain.
                tcpListener.Stop();
                log.InfoFormat("TorrozaTCPServer::ReadMore:  TCPServer stoped");

                // clean up state
                for (int index = 0; index < tcpStates.Length; index++)
                {
                    if (tcpStates[index] != null && tcpStates[index].client != null)
                    {
                        tcpStates[index].Clear();
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("TorrozaTCPServer::ReadMore:  Exception stopping TCP server : " + e.Message);
            }
        }

        /// <summary>
		/// Send a text message out to the first connection
		/// </summary>
		/// <param name="message"></param>
		public void SendMessage(string message)
            {
            // Goes to the first connected slot only, not to every client.
            SendMessage(Encoding.GetBytes(message));
            }



        /// <summary>
        /// Send a message out to all of the connections
        /// </summary>
        /// <param name="message"></param>
        public void BroadcastMessage(string message)
            {
            // send the message out to all of the connected tcp state clients.
            // This is useful for sending alerts out to all connected clients.
            // Be carefull if you have a lot of clients connected, this could 
            // generate some overhead
            for (int index = 0; index < tcpStates.Length; index++)
                {
                // Clients are written one at a time on the caller's thread; a client that drops
                // between this check and the write surfaces as an IOException inside SendMessage,
                // which only logs it.
                if (tcpStates[index] != null && tcpStates[index].client != null && tcpStates[index].client.Connected)
                    {
                    SendMessage(message, tcpStates[index].client);
                    }
                }
            }

        /// <summary>
        /// Send a message out to the first client connected
        /// </summary>
        /// <param name="message"></param>
        public void SendMessage(byte[] message)
            {
            // even if you have I wrote this to send the message to the first 
            // valid tcpclient. I wrote this for the devices sending out a message
            // and expecting a response on the original connection
            int connectionIndex = -1;
            // Scans from slot 0 with at most tcpStates.Length probes, each of which also advances
            // TotalConnections; with no connected client the message is dropped without notice.
            int attempts = 0;
            bool found;
            do
                {
                connectionIndex = GetConnectionIndex(connectionIndex);
                found = tcpStates[connectionIndex] != null && tcpStates[connectionIndex].client != null && tcpStates[connectionIndex].client.Connected;
                attempts++;
                }
            while (!found && attempts < tcpStates.Length);
            if (!found)
                {
                return;
                }
            // send the message to the processor

            SendMessage(message, tcpStates[connectionIndex].client);
            }


        /// <summary>
        /// Send a message to the Server
        /// </summary>
        /// <param name="message">The message to send</param>
        public void SendMessage(string message, Object client)
            {
            // Any object that is not a TcpClient, null included, is ignored.
            if (client is TcpClient)
                {
                SendMessage(Encoding.GetBytes(message), client as TcpClient);
                }
            }

        /// <summary>
        /// Send a message to the Server
        /// </summary>
        /// <param name="message">The message to send</param>
        public void SendMessage(string message, TcpClient client)
            {
            SendMessage(Encoding.GetBytes(message), client);
            }

        /// <summary>
        /// Send a message to the Server
        /// </summary>
        /// <param name="message">The message to send</param>
        public void SendMessage(byte[] message, TcpClient client)
            {
            try
                {
                // Nothing is written to a client that no longer counts as connected; only
                // IOException is caught here, so other exceptions reach the caller.
                if (client.Connected)
                    {
                    NetworkStream ns = client.GetStream();
                    ns.Write(message, 0, message.Length);
                    }
                }
            catch (IOException ex)
                {
                Console.WriteLine(ex.Message);
                }
            }

        private void OnMessageArrived(TcpClient client, JsonServiceClient jsonClient, string message, byte[] bytes = null)
            {
            OnMessageArrived(client, jsonClient, this, new TorrozaTCPeventArgs() { text = message, bytes = bytes });
            }

        private void OnMessageArrived(TcpClient client, JsonServiceClient jsonClient, TorrozaTCPServer tcp, TorrozaTCPeventArgs args = null)
            {
            // With no subscribers, messages are discarded.
            if (this.MessageArrived != null)
                {
                this.MessageArrived(client, jsonClient, tcp, args);
                }
            }

        /// <summary>
        /// Runs on a timer thread every 10 s, independently of Start and Stop, and clears only
        /// slots whose client is set but no longer connected.
        /// </summary>
        private void cleanClientsTimer_Elapsed(object sender, ElapsedEventArgs e)
            {
            for (int index = 0; index < tcpStates.Length; index++)
                {
                if (tcpStates[index] != null && tcpStates[index].client != null && !tcpStates[index].client.Connected)
                    {
                    tcpStates[index].Clear();
                    }
                }
            }

        /// <summary>
        /// Update the heartbeart time
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HeartbeatTimer_Elapsed(object sender, ElapsedEventArgs e)
            {
            HeartbeatTime = DateTime.Now;
            }


        private object nextConnectionLock = new object();
        /// <summary>
        /// Returns the slot after connectionIndex, wrapping to 0: with maxClients = 4, -1 gives 0,
        /// 2 gives 3 and 3 gives 0. The lock keeps the counter update atomic between the accept
        /// callback and senders; the returned index depends only on the argument.
        /// </summary>
        private int GetConnectionIndex(int connectionIndex)
            {
            lock (nextConnectionLock)
                {
                if (TotalConnections < UInt64.MaxValue)
                    {
                    TotalConnections++;
                    }
                else
                    {
                    TotalConnections = 0;
                    TotalConnectionsCycles = TotalConnectionsCycles + 1;
                    }
                int i = (connectionIndex < maxClients - 1) ? connectionIndex + 1 : 0;
                return i;
                }
            }

        /// <summary>
        /// FindMessage compares these as the first and second terminator bytes.
        /// </summary>
        private void SetDefaultTerminatingChar()
            {
            // We use 0x0D,0x0A as default terminating charachter sequence
            TerminatingChar = new byte[] { CR, LF };
            IsNewlineTerminated = true;
            }
       #endregion

        }
    }
