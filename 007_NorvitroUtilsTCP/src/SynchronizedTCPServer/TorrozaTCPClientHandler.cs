/*
 * Owns one accepted TcpClient. Each time a worker calls ProcessRead, it does one bounded read,
 * splits the bytes into messages on a two-byte terminator, and answers each message on the same
 * socket. Bytes after the last terminator wait in _bufferIncoming until a later read completes
 * them. An answer comes from the shared MemoryCache when the same text was answered within the
 * last second; otherwise it comes from TaskProcessor and is then cached. Close, or a read of zero
 * bytes, sets ContinueProcess to false, and the processor then stops requeuing the handler.
 */
#region Usings
using System;

using System.IO;
using System.Text;
using System.Linq;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Timers;

using ServiceStack.Logging;
using ServiceStack;

using System.Runtime.Caching;

using Norvitro.DataPlatform.API;
#endregion
namespace Norvitro.Utils.TCP.SynchronizedTCPServer
{
    // Handles one connected client: reads the incoming bytes, splits them into
    // messages on the terminating characters and answers each message.
    public class TorrozaTCPClientHandler
    {
        #region Variables
        private const int DEFAULT_BUFFER_SIZE = 8192;

        private TcpClient _clientSocket;
        private NetworkStream _networkStream;
        private List<byte> _bufferIncoming;
        private Encoding _messageEncoding;
        /// <summary>
        /// The read buffer; after every read with data it is replaced by a new array of the same
        /// length, so a reference taken earlier through Buffer goes stale.
        /// </summary>
        public byte[] _bufferTemp;

        /// <summary>
        /// Only trailing characters are trimmed, so the CR kept before each LF, and any trailing
        /// NUL or LF, never reach the processor.
        /// </summary>
        private char[] _charsToTrim = new char[] { '\0', '\r', '\n' };
        #endregion

        #region Properties
        public MemoryCache Cache { get; set; }

        private byte[] _terminatingCharacters { get; set; }

        public byte[] Buffer
        {
            get { return _bufferTemp; }
            set { _bufferTemp = value; }
        }

        public bool ContinueProcess { get; set; }

        public ITcpServerTaskProcessor TaskProcessor { get; set; }
        #endregion

        #region Constructors & Destructors

        public TorrozaTCPClientHandler(TcpClient clientSocket, byte[] terminatingChars, Encoding messageEncoding, int bufferSize = DEFAULT_BUFFER_SIZE)
            {
            // A size of 1 or less falls back to 8192 bytes.
            if (bufferSize > 1)
                _bufferTemp = new byte[bufferSize];
            else
                _bufferTemp = new byte[DEFAULT_BUFFER_SIZE];

            _clientSocket = clientSocket;
            _messageEncoding = messageEncoding;
            _terminatingCharacters = terminatingChars;
            // Caps each blocking Read at 100 ms, so an idle client holds a worker only briefly;
            // the timeout surfaces as an IOException in ProcessRead.
            _clientSocket.ReceiveTimeout = 100;
            _networkStream = _clientSocket.GetStream();
            // Matches the socket's receive size to the read buffer length.
            _clientSocket.ReceiveBufferSize = _bufferTemp.Length;
            _bufferIncoming = new List<byte>();
            ContinueProcess = true;

        }
        #endregion

        #region Methods
        public void ProcessReceivedMessage(string message)
            {
            if (message.HasValue())
                {
                string answer = string.Empty;

                // A hit for the same text within its one-second lifetime skips the processor; a
                // hit whose value is null or has no value falls through to it.
                if (Cache.Contains(message))
                    {
                    object result = Cache.Get(message);
                    if (result != null)
                        answer = (string)result;
                    }

                if (!answer.HasValue())
                    {
                    answer = TaskProcessor.ProcessMessage(message, "");
                    // MemoryCache.Add never replaces an existing entry, so when two clients send
                    // the same text at once the first stored answer is kept. Each entry expires
                    // one second after it is added, counted in UTC.
                    Cache.Add(new CacheItem(message, answer), new CacheItemPolicy() { AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds(1.0) });
                    }

                // The answer is written as-is with no terminator appended; a failed write is only
                // logged, and the connection is left for the next read to judge.
                if (_networkStream != null && _clientSocket != null & _clientSocket.Connected)
                    {
                    // send the response to the client
                    byte[] writeBuffer = _messageEncoding.GetBytes(answer.ToCharArray());
                    try { _networkStream.Write(writeBuffer, 0, writeBuffer.Length); }
                    catch (Exception ex)
                        {
                        Console.WriteLine("TorrozaTCPClientHandler::ProcessReceivedMessage error: {0}", ex.Message);
                        }
                    }
                }
            }

        public void ProcessRead()
        {

            

            try
            {
                //Lookup for the message...
                int numberOfBytesRead = _networkStream.Read(_bufferTemp, 0, _bufferTemp.Length);
                if (numberOfBytesRead > 0)
                    {
                    bool allConsumed = false;

                    int pos = 0;

                    // Example with CR LF: reading "AB\r\nC" matches at i = 3 and appends bytes 0
                    // to 2 ("AB\r"), which trim to "AB". pos becomes 4, and "C" is kept after the
                    // loop.
                    for (int i = 0; i < numberOfBytesRead; i++)
                        {
                        // the first byte of the terminator may have ended the previous read
                        if (_bufferTemp[i] == _terminatingCharacters[1] && (i > 0 ? _bufferTemp[i - 1] : _bufferIncoming.LastOrDefault()) == _terminatingCharacters[0])
                            {
                            _bufferIncoming.AddRange(_bufferTemp.Skip(pos).Take(i - pos));

                            string message = _messageEncoding.GetString(_bufferIncoming.ToArray(), 0, _bufferIncoming.Count).TrimEnd(_charsToTrim);

                            // Cleared before the answer is produced, so an exception while
                            // processing cannot leave this message's bytes to prefix the next one.
                            _bufferIncoming.Clear();
                            pos = i + 1;
                            ProcessReceivedMessage(message);

                            // Ends true only when the last terminator found closes the read
                            // exactly; with no terminator it stays false and the whole read is
                            // kept.
                            if (pos == numberOfBytesRead)
                                allConsumed = true;
                            else
                                allConsumed = false;
                            }
                       }
                    if (!allConsumed)
                        {
                        _bufferIncoming.AddRange(_bufferTemp.Skip(pos).Take(numberOfBytesRead - pos));
                        }

                    // The next read fills a fresh zeroed array of the same length.
                    _bufferTemp = new byte[_bufferTemp.Length];
                    }
                else
                    {
                    // the client closed its side of the connection
                    Close();
                    }
            }
            catch (IOException)
            {
                // A receive timeout also lands here. While the socket still counts as connected,
                // the handler stays open and is requeued for another read.
                if (_clientSocket != null && !_clientSocket.Connected)
                    {
                    Close();
                    Console.WriteLine("TorrozaTCPClientHandler::ProcessRead Client Disconnected.");
                    }

            }
            catch (SocketException ex)
            {
                Console.WriteLine("TorrozaTCPClientHandler::ProcessRead SocketException: {0}", ex.Message);
                Close();
            }
            catch (Exception ex)
            {
                // Any other failure, including one thrown while answering a message, closes the
                // connection.
                Console.WriteLine("TorrozaTCPClientHandler::ProcessRead Exception: {0}", ex.Message);
                Close();
            }
         }

        /// <summary>
        /// ContinueProcess is cleared only after both closes succeed; if either throws, the error
        /// is logged and the flag keeps its value.
        /// </summary>
        public void Close()
        {
            try
            {
                if (_networkStream != null)
                    _networkStream.Close();

                if (_clientSocket != null)
                    _clientSocket.Close();
                ContinueProcess = false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("TorrozaTCPClientHandler::CloseConnection error: {0}", ex.Message);
            }
        }
            
        #endregion
    }
}
