/*
 * Two TCP clients that connect to host:port, read the stream asynchronously and raise
 * MessageArrived events for each record they find. TorrozaTCPB frames binary records by a
 * four-byte start marker and a two-byte length, and TorrozaTCP splits text lines at an
 * end-of-record byte sequence, CR LF by default. In both, StartReading calls DoStartReading, which
 * builds a TcpClient, connects, opens the data log and starts a BeginRead chain. Each ReadMore
 * callback appends to bufferIncoming, calls FindMessage and issues the next read, and connection
 * failures go to Reconnect, which retries once a second until it connects or Kill clears
 * AttemptReconnect. Received data goes to a data log file and status text to a separate .log file,
 * both under a DataLogPath/yyyyMMdd folder. SendMessageSync pairs a send with the AutoResetEvent
 * that the text overload of OnMessageArrived sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Web;
using System.IO;
using System.Diagnostics;

namespace Norvitro.Utils.TCP
{
    /// <summary>
    /// Length-prefixed binary variant: whole records, header included, are raised as bytes with
    /// empty text, and every received chunk is written unchanged to the data log.
    /// </summary>
    public class TorrozaTCPB
    {
        /// <summary>
        /// DoStartReading refuses to connect when host is empty or port is 1 or less, and returns
        /// false.
        /// </summary>
        public string host { get; set; }
        public int port { get; set; }
        public bool IsNewlineTerminated { get; set; }

        /// <summary>
        /// Only the first four bytes take part in the marker comparison, whatever the array length;
        /// FindMessage restores the default when this is null.
        /// </summary>
        public byte[] StartOfRecord { get; set; }

        /// <summary>
        /// When above zero, this sets ReceiveBufferSize, which also sizes the array each read
        /// fills.
        /// </summary>
        public int BufferSize { get; set; }

        public Encoding TextEncoding { get; set; }

        public int ReceiveTimeout { get; set; }
        /// <summary>
        /// Milliseconds SendMessageSync waits for a reply; the constructor sets 5000.
        /// </summary>
        public int SendSyncTimeout { get; set; }

        public bool DataLogEnabled { get; set; }
        public string DataLogPath { get; set; }
        public string DataLogPrefix { get; set; }
        public bool DataLogPerDay { get; set; }
        /// <summary>
        /// Path of the data log file last opened by GetDataLog; it stays "" until the first one is
        /// opened.
        /// </summary>
        public string DataLogActiveFile { get { return dataLogActiveFile; } }
        public bool DataLogRawBytes { get; set; }
        public Encoding DataLogEncoding { get; set; }
        public string TimeIntervalSyntax { get; set; }
        public string DataLogSkipPrefix { get; set; }
        public string DataLogSkipSuffix { get; set; }
        /// <summary>
        /// Replaced by a new client on every connect attempt, so ReadMore and SendMessage always
        /// reach the newest connection through this property.
        /// </summary>
        public TcpClient tcp { get; set; }
        /// <summary>
        /// When true, the first call to OnMessageArrived on the instance is swallowed.
        /// </summary>
        public bool discardFirst { get; set; }
        /// <summary>
        /// Loop condition of Reconnect and gate for reconnecting after a closed stream; Kill sets
        /// it false.
        /// </summary>
        public bool AttemptReconnect { get; set; }

        String dataLogActiveFile = "";
        /// <summary>
        /// Extension given to data log file names.
        /// </summary>
        String DataLogSuffix = "race";
        /// <summary>
        /// Open data log stream; GetDataLog closes and replaces it.
        /// </summary>
        FileStream dataLog = null;

        /// <summary>
        /// GetDataLog overwrites this with the current time and names the day folder from its date.
        /// </summary>
        DateTime DataLogCurrentDay;
        /// <summary>
        /// Each instance has its own event, so only its own records wake its SendMessageSync.
        /// </summary>
        AutoResetEvent autoEvent = new AutoResetEvent(false);
        List<byte> incoming = new List<byte>();

        private bool firstDiscarded = false;
        /// <summary>
        /// Bytes received but not yet consumed as a whole record; they can span several reads.
        /// </summary>
        private List<byte> bufferIncoming = new List<byte>();
        /// <summary>
        /// Text of the last message raised through the string overload, read and reset by
        /// SendMessageSync.
        /// </summary>
        string nextMessage = "";
        /// <summary>
        /// Started on each successful connect; Stop halts it.
        /// </summary>
        Stopwatch watch;
        public event MessageArrivedHandler MessageArrived;

        private const byte CR = 0x0D;
        private const byte LF = 0x0A;

        /// <summary>
        /// Sets the defaults; DefaultTerminatingChar runs last, so IsNewlineTerminated ends up true
        /// despite being set false above.
        /// </summary>
        public TorrozaTCPB()
        {
            IsNewlineTerminated = false;
            TextEncoding = Encoding.ASCII;
            TimeIntervalSyntax = "~: {0} :~";
            DataLogEnabled = true;
            DataLogCurrentDay = DateTime.Today.AddDays(-1);
            DataLogEncoding = Encoding.ASCII;
            DataLogRawBytes = true;
            discardFirst = false;
            SendSyncTimeout = 5000;

            DefaultTerminatingChar();
        }


        void DefaultTerminatingChar()
        {
            StartOfRecord = new byte[] { 0x6D, 0x5D, 0x0A, 0x82 };
            IsNewlineTerminated = true;
        }


        /// <summary>
        /// Sends a single zero byte and returns true when Send reports at least one byte sent; it
        /// returns false when no client is connected or Send throws, because every exception is
        /// swallowed.
        /// </summary>
        public bool SendAck()
        {
            try
            {
                if (tcp != null && tcp.Connected)
                {

                    int ret = tcp.Client.Send(new byte[] { 0x00 });
                    if (ret > 0)
                        return true;


                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Closes the current client and clears AttemptReconnect, so a running Reconnect loop exits
        /// after its current attempt and later read failures do not reconnect.
        /// </summary>
        public void Kill()
        {
            if (tcp != null)
            {
                tcp.Close();
            }
            AttemptReconnect = false; //stop reconnecting
        }
        /// <summary>
        /// The flag is stored first because DoStartReading, ReadMore and Reconnect all read it; if
        /// the first connect fails and the flag is set, the caller blocks inside Reconnect until a
        /// connection succeeds or Kill runs.
        /// </summary>
        public void StartReading(bool attemptReconnect = true)
        {
            AttemptReconnect = attemptReconnect;
            try
            {
                if (!DoStartReading())
                    if (AttemptReconnect)
                        Reconnect();
            }
            catch (Exception e)
            {
                LogStatus(e.Message);
                LogStatus(e.StackTrace);
                // Exceptions escaping the connect or reconnect are logged to the status file and
                // then rethrown to the caller.
                throw;
            }
        }
        /// <summary>
        /// Connects a fresh client, reports the outcome, and when connected opens the data log and
        /// starts the first asynchronous read; it returns whether Connect succeeded, and
        /// attemptNumber only appears in the error text.
        /// </summary>
        private bool DoStartReading(int attemptNumber = 1)
        {
            if (string.IsNullOrEmpty(host) || port <= 1)
                return false;

            bool success = false;
            tcp = new TcpClient();
            //connect to a port and start reading

            if (BufferSize > 0)
                tcp.ReceiveBufferSize = BufferSize;

            try
            {
                tcp.Connect(host, port);
                success = tcp.Connected;
                // Two lines, each starting with "///": a timestamp, then "Connected to host:port".
                string msg = string.Format(@"/// {2}" + Environment.NewLine + "/// Connected to {0}:{1}", host, port, DateTime.Now.ToString("yyyyMMdd HH:mm:ss"));
                Console.WriteLine(msg);
                LogStatus(msg);
                // The connect notice is written into the data log too, so each connection's bytes
                // follow a marker line.
                DataLogWrite(DataLogEncoding.GetBytes(msg));
            }
            catch (Exception)
            {
                success = false;
                // A failed Connect raises an isError event carrying the attempt number, then logs
                // the same text.
                TorrozaTCPeventArgs args = new TorrozaTCPeventArgs()
                {
                    isError = true,
                    text = string.Format("Error Connecting to {0}:{1}.  Attempt #{2}", host, port, attemptNumber)
                };
                OnMessageArrived(args);
                LogStatus(args.text);
            }
            if (tcp.Connected)
            {
                // The data log is opened before the first read, so ReadMore finds a stream ready
                // to write to.
                this.GetDataLog();

                NetworkStream ns = tcp.GetStream();
                watch = Stopwatch.StartNew();
                try
                {
                    // The array is passed as the async state, so ReadMore gets the same buffer
                    // back and reuses it for the next read.
                    byte[] buffer = new byte[tcp.ReceiveBufferSize];
                    ns.BeginRead(buffer, 0, tcp.ReceiveBufferSize, ReadMore, buffer);
                }
                catch (IOException)
                {
                    Console.WriteLine("Server connection lost.");
                    if (AttemptReconnect)
                    {
                        Console.WriteLine("Will attempt reconnect.");
                        Reconnect();
                    }
                }
                catch (Exception e)
                {
                    success = false;

                    OnMessageArrived(new TorrozaTCPeventArgs()
                    {
                        isError = true,
                        text = string.Format("Error Reading TCP Stream from {0}:{1}\r\n{2}", host, port, e.Message)
                    });
                }
            }

            return success;
        }

        /// <summary>
        /// Closes the client and stops the watch, swallowing any exception; unlike Kill, it leaves
        /// AttemptReconnect unchanged.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (tcp != null && tcp.Connected)
                {
                    if (tcp.Connected)
                        tcp.Close();
                }
                if (watch != null) watch.Stop();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Callback for each BeginRead: it ends the read, adds the new bytes to bufferIncoming,
        /// parses, then starts the next BeginRead on the same buffer, so reading continues as a
        /// chain of callbacks.
        /// </summary>
        private void ReadMore(IAsyncResult result)
        {
            NetworkStream ns;
            int read;
            try
            {
                // On a dropped connection it reconnects without calling EndRead on the old stream.
                if (!tcp.Connected)
                {
                    LogStatus("(" + port + ") Lost conenction, trigger reconnect.");
                    Reconnect();
                    // the new connection has its own read pending
                    return;
                }
                ns = tcp.GetStream();
                // Any exception from GetStream or EndRead ends this connection's read chain after
                // logging, without a reconnect.
                read = ns.EndRead(result);
            }
            catch
            {
                LogStatus("(" + port + ") Error doing GetStream");
                return;
            }
            // A zero-byte read means the peer closed the connection.
            if (read == 0)
            {
                LogStatus("(" + port + ") Connection closed.");
                if (AttemptReconnect)
                    Reconnect();
                return;
            }

            //incoming bytes 
            byte[] buffer = result.AsyncState as byte[];
            // Only the first read bytes of the array are valid; for example, a read of 20 into an
            // 8192-byte array adds 20 bytes.
            bufferIncoming.AddRange(buffer.Take(read));

            // Logging happens before parsing, so every chunk reaches the data log even if
            // FindMessage later drops it.
            DataLogWrite(buffer.Take(read).ToArray());
            FindMessage();
            try
            {
                Array.Clear(buffer, 0, buffer.Length);
                // Reconnect is called here whatever AttemptReconnect holds, but its loop checks
                // the flag, so with the flag false it returns at once.
                ns.BeginRead(buffer, 0, buffer.Length, ReadMore, buffer);
            }
            catch (IOException)
            {
                LogStatus("(" + port + ") Connection lost.  Will attempt reconnect.");
                Console.WriteLine("Server connection lost.  Will attempt reconnect.");
                Reconnect();
            }
            catch (Exception)
            {
                LogStatus("(" + port + ") Exception reading TCP data.  Will attempt reconnect.");
                Reconnect();
            }
        }


        /// <summary>
        /// Raises each complete record buffered. The layout is 4 marker bytes, then a 2-byte length,
        /// then the payload. For example, a length field of 10 means 16 bytes are taken from the
        /// front of bufferIncoming.
        /// </summary>
        private void FindMessage()
        {

            // a header split across reads waits for its remaining bytes
            if (bufferIncoming == null || bufferIncoming.Count < 6)
                return;
            string returnstring = string.Empty;

            // A null marker is restored to the default before the comparison below.
            if (StartOfRecord == null)
            {
                DefaultTerminatingChar();
            }

            // A snapshot for reading the header fields; bufferIncoming itself is trimmed further
            // down.
            byte[] buffer = bufferIncoming.ToArray();

            // Now check to see if buffer contains START OF RECORD bytes
            UInt32 firstbytes = buffer.GetUInt32BigE(0);
            // Both sides are read with the same helper, so the comparison needs no knowledge of
            // byte order.
            UInt32 startbytes = StartOfRecord.GetUInt32BigE(0);
            if (firstbytes != startbytes)
            {
                // When the buffered data does not begin with the marker, everything buffered is
                // dropped, including any later record in it, and parsing resumes with data that
                // arrives afterwards.
                bufferIncoming.Clear();
            }
            else
            {
                // The length field at offsets 4 and 5 counts payload bytes only, without the six
                // header bytes.
                ushort msglength = buffer.GetUInt16BigE(4);
                // Example: with 12 bytes buffered and a length of 10, 10 > 6, so it returns and
                // waits; once 16 or more bytes are buffered, the record is cut out.
                if (msglength > (buffer.Length-6))
                {
                    //buffer incomplete, wait for all the data to come in.
                    return;
                }
                else
                {
                    byte[] message = new byte[msglength+6];
                    // The record is copied out and then removed, so a following record starts at
                    // index 0.
                    bufferIncoming.CopyTo(0, message, 0, msglength+6);
                    bufferIncoming.RemoveRange(0, msglength + 6);
                    // The record is raised with empty text and all of its 6 + length bytes, header
                    // included.
                    this.OnMessageArrived("", message);
                    // Recursion raises any further whole records from the same buffer, stopping
                    // when fewer than six bytes remain or the next record is incomplete.
                    FindMessage();
                }
            }
        }

        /// <summary>
        /// Blocks the calling thread, which may be a read callback, calling DoStartReading once a
        /// second until one succeeds or AttemptReconnect turns false; attempts are numbered from 1.
        /// </summary>
        private void Reconnect()
        {
            bool connectMore = true;
            int attemptCount = 1;
            while (connectMore && AttemptReconnect)
            {
                if (AttemptReconnect)
                {
                    connectMore = !DoStartReading(attemptCount);
                    if (connectMore)
                    {
                        LogStatus(string.Format("Attempt #{0} failed.", attemptCount));
                    }
                    else
                    {
                        string message = "Attempt #{0} success.";
                        Console.WriteLine(message, attemptCount);
                        LogStatus(string.Format(message, attemptCount));
                    }
                    // The pause also follows a success, so Reconnect returns about a second after
                    // connecting.
                    System.Threading.Thread.Sleep(1000);
                    attemptCount++;
                }
            }
        }


        /// <summary>
        /// The message is stored and autoEvent signalled before the event is raised, so a waiting
        /// SendMessageSync wakes even when discardFirst swallows the event or no handler is
        /// attached.
        /// </summary>
        private void OnMessageArrived(string message, byte[] bytes = null)
        {
            nextMessage = String.Copy(message);
            autoEvent.Set();
            OnMessageArrived(new TorrozaTCPeventArgs()
            {
                text = message,
                bytes = bytes,
            });
        }
        /// <summary>
        /// Every event passes through here: with discardFirst set, the first call on the instance
        /// is dropped whatever it carries, errors included, and each later call goes to the
        /// subscribers, if there are any.
        /// </summary>
        private void OnMessageArrived(TorrozaTCPeventArgs args = null)
        {
            if (!firstDiscarded && discardFirst)
            {
                firstDiscarded = true;
            }
            else if (MessageArrived != null)
                MessageArrived(this, args);
        }

        /// <summary>
        /// Always encodes with ASCII, ignoring TextEncoding, so characters outside ASCII are sent
        /// as '?'; appendNewline adds CR LF.
        /// </summary>
        public void SendMessage(string message, bool appendNewline = true)
        {
            if (appendNewline)
                SendMessage(System.Text.Encoding.ASCII.GetBytes(message + "\r\n"));
            else
                SendMessage(System.Text.Encoding.ASCII.GetBytes(message));

        }

        /// <summary>
        /// Waits up to SendSyncTimeout ms for the next text event of this instance; with none it
        /// returns "". Without a newline, a trailing zero byte ends the message.
        /// </summary>
        public string SendMessageSync(string message, bool appendNewline = true)
        {
            // For example, "PING" without a newline is sent as 5 bytes, the last one zero.
            string send = (appendNewline) ? message + "\r\n" : message + '\0';
            SendMessage(System.Text.Encoding.ASCII.GetBytes(send));
            // The wait result is not checked, so nextMessage is read whether the event fired or
            // the timeout passed.
            autoEvent.WaitOne(SendSyncTimeout);
            string ret = String.Copy(nextMessage);
            nextMessage = string.Empty;
            return ret;
        }

        /// <summary>
        /// When not connected, this call blocks in Reconnect until a connection is made or
        /// AttemptReconnect is false, and then writes only if the client is connected; IOException
        /// is swallowed and other exceptions propagate.
        /// </summary>
        public void SendMessage(byte[] message)
        {
            try
            {
                if (tcp == null || !tcp.Connected)
                {
                    Reconnect();
                }
                // tcp is read once into a local, so the check and the write use the same client
                // even if a reconnect replaces the property.
                TcpClient client = tcp;
                if (client != null && client.Connected)
                {
                    client.GetStream().Write(message, 0, message.Length);
                }
            }
            catch (IOException)
            {

            }
        }

        /// <summary>
        /// Closes any open log before opening the next. The path has the form
        /// DataLogPath/yyyyMMdd/prefix.port.HHmm.race. For example, port 5000 at 14:07 gives
        /// tcplog.5000.1407.race. The file is opened in append mode.
        /// </summary>
        private FileStream GetDataLog()
        {
            if (!DataLogEnabled)
                return null;

            // The day folder takes its date from this stamp.
            DataLogCurrentDay = DateTime.Now;
            if (dataLog != null)
                dataLog.Close();
            if (string.IsNullOrEmpty(DataLogPrefix))
                DataLogPrefix = "tcplog";

            // When DataLogPath starts empty, the first of GetDataLog or LogStatus to run fills it
            // in for good; DoStartReading calls LogStatus first, so by default the data log also
            // ends up under the "logs" folder.
            DataLogPath = string.IsNullOrEmpty(DataLogPath) ?
                AppDomain.CurrentDomain.BaseDirectory + "datalog"
                : DataLogPath;

            dataLogActiveFile = Path.Combine(DataLogPath, DataLogCurrentDay.ToString("yyyyMMdd"), string.Format("{1}.{2}.{3}.{4}", DataLogPath, DataLogPrefix, port,
                DateTime.Now.ToString("HHmm"), DataLogSuffix, DataLogCurrentDay.ToString("yyyyMMdd")));
            Directory.CreateDirectory(Path.Combine(DataLogPath, DateTime.Now.ToString("yyyyMMdd")));
            // FileMode.Append creates a missing file or continues an existing one, so reconnecting
            // within the same minute on the same port writes into the same file.
            dataLog = new FileStream(dataLogActiveFile, FileMode.Append);
            return dataLog;
        }

        /// <summary>
        /// Adds a timestamped status entry to the day's .log file for this port; every failure is
        /// swallowed, so callers in read callbacks are not disturbed.
        /// </summary>
        private void LogStatus(string message)
        {
            if (!DataLogEnabled)
                return;
            try
            {
                if (string.IsNullOrEmpty(DataLogPrefix))
                    DataLogPrefix = "tcplog";

                DataLogPath = string.IsNullOrEmpty(DataLogPath) ?
                    AppDomain.CurrentDomain.BaseDirectory + "logs"
                    : DataLogPath;

                // The format uses only arguments 1, 2 and 4, giving prefix.port.log, for example
                // tcplog.5000.log, one file per port per day folder; this local shadows the field,
                // so DataLogActiveFile keeps naming the data log.
                string dataLogActiveFile = Path.Combine(DataLogPath, DateTime.Today.ToString("yyyyMMdd"), string.Format("{1}.{2}.{4}",
                    DataLogPath,
                    DataLogPrefix,
                    port,
                    DateTime.Now.ToString("HHmmss"),
                    "log",
                    DateTime.Today.ToString("yyyyMMdd")));
                Directory.CreateDirectory(Path.Combine(DataLogPath, DateTime.Now.ToString("yyyyMMdd")));
                // Each entry is the local long time, a tab and the message.
                if (!File.Exists(dataLogActiveFile))
                {
                    File.WriteAllText(dataLogActiveFile, DateTime.Now.ToLongTimeString() + "\t" + message, Encoding.ASCII);
                }
                else
                {
                    File.AppendAllText(dataLogActiveFile, DateTime.Now.ToLongTimeString() + "\t" + message, Encoding.ASCII);
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Static, so data log writes from every TorrozaTCPB instance go through one lock.
        /// </summary>
        static object logLock = new object();

        /// <summary>
        /// Writes the bytes unchanged, opening the log first if none is open, and flushes after
        /// each chunk so the file is current after every read.
        /// </summary>
        private void DataLogWrite(byte[] bytes)
        {
            if (!DataLogEnabled)
                return;

            lock (logLock)
            {
                try
                {
                    if (dataLog == null)
                    {
                        GetDataLog();

                    }
                    dataLog.Write(bytes, 0, bytes.Length);
                    dataLog.Flush();
                }
                catch (Exception e)
                {
                    // Write failures go to the status log instead of propagating into the read
                    // callback.
                    LogStatus("error logging data");
                    LogStatus(e.Message);
                    LogStatus(e.StackTrace);
                }
            }
        }


        /// <summary>
        /// Copies the UTF-16 code units of the string as raw bytes, two per char; "AB" gives 4
        /// bytes.
        /// </summary>
        static byte[] GetBytes(string str)
        {
            byte[] bytes = new byte[str.Length * sizeof(char)];
            System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// The reverse of GetBytes: each pair of bytes becomes one char, so 4 bytes give 2 chars.
        /// </summary>
        static string GetString(byte[] bytes)
        {
            char[] chars = new char[bytes.Length / sizeof(char)];
            System.Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);
            return new string(chars);
        }

        /// <summary>
        /// Handler signature for MessageArrived; sender is the instance that raised the event.
        /// </summary>
        public delegate void MessageArrivedHandler(object sender, TorrozaTCPeventArgs e);
    }

    /// <summary>
    /// Payload of MessageArrived: TorrozaTCPB fills bytes with a whole record, TorrozaTCP fills
    /// text with a line, and connection notices set isError and text.
    /// </summary>
    public class TorrozaTCPeventArgs
    {

        public byte[] bytes { get; set; }
        public string text { get; set; }
        public bool isError { get; set; }
    }




    /// <summary>
    /// Line-oriented counterpart: it splits the stream into text records at EndOfRecord, decodes
    /// them with TextEncoding, and keeps a timed data log that thins out repeated chunks and rolls
    /// over to a new file after maxLines writes.
    /// </summary>
    public class TorrozaTCP
    {
        public string host { get; set; }
        public int port { get; set; }
        public bool IsNewlineTerminated { get; set; }

        /// <summary>
        /// When true, a single byte equal to EndOfRecord[0] ends a record; otherwise the pair
        /// EndOfRecord[0], EndOfRecord[1] is needed.
        /// </summary>
        public bool IsSingleByte { get; set; }

        /// <summary>
        /// FindMessage reads EndOfRecord[1] whenever the single-byte test fails, so the array needs
        /// at least two bytes even with IsSingleByte set.
        /// </summary>
        public byte[] EndOfRecord { get; set; }

        public int BufferSize { get; set; }

        public Encoding TextEncoding { get; set; }

        public int ReceiveTimeout { get; set; }
        public int SendSyncTimeout { get; set; }

        public bool DataLogEnabled { get; set; }
        public string DataLogPath { get; set; }
        public string DataLogPrefix { get; set; }
        public bool DataLogPerDay { get; set; }
        public string DataLogActiveFile { get { return dataLogActiveFile; } }
        public bool DataLogRawBytes { get; set; }
        public Encoding DataLogEncoding { get; set; }
        /// <summary>
        /// Header written before each logged chunk; {0} receives the milliseconds since the
        /// previous DataLogWrite, for example "~: 250 :~".
        /// </summary>
        public string TimeIntervalSyntax { get; set; }
        /// <summary>
        /// Repeat suppression in DataLogWrite runs only when both the prefix and the suffix are
        /// non-empty.
        /// </summary>
        public string DataLogSkipPrefix { get; set; }
        public string DataLogSkipSuffix { get; set; }
        public TcpClient tcp { get; set; }
        public bool discardFirst { get; set; }
        public bool AttemptReconnect { get; set; }

        String dataLogActiveFile = "";
        String DataLogSuffix = "race";
        /// <summary>
        /// Writer for the current data log, replaced on rollover.
        /// </summary>
        StreamWriter dataLog = null;

        DateTime DataLogCurrentDay;
        /// <summary>
        /// Each instance has its own event, like its counterpart in TorrozaTCPB.
        /// </summary>
        AutoResetEvent autoEvent = new AutoResetEvent(false);
        /// <summary>
        /// Static lock around status log file access for all instances; logLock guards DataLogWrite
        /// separately.
        /// </summary>
        static object locklog = new object();
        List<byte> incoming = new List<byte>();

        private bool firstDiscarded = false;
        private List<byte> bufferIncoming = new List<byte>();
        /// <summary>
        /// Trimmed from the end of each line, so a leftover CR, LF or zero byte does not reach the
        /// text.
        /// </summary>
        private char[] trim = new char[] { '\0', '\r', '\n' };
        private char[] trimZero = new char[] { '\0' };
        string nextMessage = "";
        Stopwatch watch;
        /// <summary>
        /// Counts writes to the current data log; once it passes maxLines, which is after 2001
        /// writes, a new file is opened.
        /// </summary>
        int lineCount = 0;
        int maxLines = 2000;
        /// <summary>
        /// Counts consecutive chunks that match both the skip prefix and the skip suffix.
        /// </summary>
        int skipCount = 0;
        public event MessageArrivedHandler MessageArrived;

        const byte CR = 0x0D;
        const byte LF = 0x0A;

        public TorrozaTCP()
        {
            IsNewlineTerminated = true;
            TextEncoding = Encoding.ASCII;
            TimeIntervalSyntax = "~: {0} :~";
            DataLogEnabled = true;
            DataLogCurrentDay = DateTime.Today.AddDays(-1);
            DataLogEncoding = Encoding.ASCII;
            // Because discardFirst defaults to true here, the first event of an instance is
            // dropped, whether that is the first line or an error from a failed first connect.
            discardFirst = true;
            SendSyncTimeout = 5000;

            DefaultTerminatingChar();
        }


        void DefaultTerminatingChar()
        {
            // Default terminator is CR LF; with IsSingleByte false, both bytes are required.
            EndOfRecord = new byte[] { CR, LF };
            IsNewlineTerminated = true;
        }
        /// <summary>
        /// Same as in TorrozaTCPB: closes the client and stops further reconnecting.
        /// </summary>
        public void Kill()
        {
            if (tcp != null)
            {
                tcp.Close();
            }
            AttemptReconnect = false; //stop reconnecting
        }

        /// <summary>
        /// Sends one zero byte; it returns false when not connected or when Send throws.
        /// </summary>
        public bool SendAck()
        {
            try
            {
                if (tcp != null && tcp.Connected)
                {

                    int ret = tcp.Client.Send(new byte[] { 0x00 });
                    if (ret > 0)
                        return true;


                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Same flow as TorrozaTCPB.StartReading: it may block in Reconnect, and it logs and
        /// rethrows any escaping exception.
        /// </summary>
        public void StartReading(bool attemptReconnect= true)
        {
            AttemptReconnect = attemptReconnect;
            try
            {
                if (!DoStartReading())
                    if (AttemptReconnect)
                        Reconnect();
            }
            catch (Exception e)
            {
                LogStatus(e.Message);
                LogStatus(e.StackTrace);
                throw;
            }
        }
        /// <summary>
        /// Same connect sequence as TorrozaTCPB, but connection loss while starting the first read
        /// also raises isError events, not just console output.
        /// </summary>
        private bool DoStartReading(int attemptNumber = 1)
        {
            if (string.IsNullOrEmpty(host) || port <= 1)
                return false;

            bool success = false;
            tcp = new TcpClient();
            //connect to a port and start reading

            if (BufferSize > 0)
                tcp.ReceiveBufferSize = BufferSize;

            try
            {
                tcp.Connect(host, port);
                success = tcp.Connected;
                string msg = string.Format(@"/// {2}" + Environment.NewLine + "/// Connected to {0}:{1}", host, port, DateTime.Now.ToString("yyyyMMdd HH:mm:ss"));
                Console.WriteLine(msg);
                LogStatus(msg);
                DataLogWrite(DataLogEncoding.GetBytes(msg));
            }
            catch (Exception)
            {
                success = false;
                TorrozaTCPeventArgs args = new TorrozaTCPeventArgs()
                {
                    isError = true,
                    text = string.Format("Error Connecting to {0}:{1}.  Attempt #{2}", host, port, attemptNumber)
                };
                OnMessageArrived(args);
                LogStatus(args.text);
            }
            try
            {
                if (tcp.Connected)
                {
                    this.GetDataLog();

                    NetworkStream ns = tcp.GetStream();
                    watch = Stopwatch.StartNew();

                    byte[] buffer = new byte[tcp.ReceiveBufferSize];
                    // The buffer travels as the async state, so ReadMore can reuse it.
                    ns.BeginRead(buffer, 0, tcp.ReceiveBufferSize, ReadMore, buffer);
                }
            }
            catch (IOException)
            {
                // An IOException from GetStream or BeginRead raises events and, if allowed,
                // reconnects from inside this call; success keeps the value Connect gave it.
                OnMessageArrived(new TorrozaTCPeventArgs()
                {
                    isError = true,
                    text = "Server connection lost."
                });

                Console.WriteLine("Server connection lost.");
                if (AttemptReconnect)
                {
                    OnMessageArrived(new TorrozaTCPeventArgs()
                    {
                        isError = true,
                        text = "Will attempt reconnect."
                    });
                    Console.WriteLine("Will attempt reconnect.");
                    Reconnect();
                }
            }
            catch (Exception e)
            {
                success = false;

                OnMessageArrived(new TorrozaTCPeventArgs()
                {
                    isError = true,
                    text = string.Format("Error Reading TCP Stream from {0}:{1}\r\n{2}", host, port, e.Message)
                });
            }

            return success;
        }

        /// <summary>
        /// Unlike TorrozaTCPB, exceptions are rethrown to the caller; AttemptReconnect is left
        /// unchanged.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (tcp != null && tcp.Connected)
                {
                    if (tcp.Connected)
                        tcp.Close();
                }
                if (watch != null) watch.Stop();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Same read chain as TorrozaTCPB, except that each chunk is handed to FindMessage on its
        /// own and a partial line is carried over in bufferIncoming.
        /// </summary>
        private void ReadMore(IAsyncResult result)
        {
            NetworkStream ns;
            int read;
            try
            {
                if (!tcp.Connected)
                {
                    LogStatus("(" + port + ") Lost conenction, trigger reconnect.");
                    Reconnect();
                    // the new connection has its own read pending
                    return;
                }
                ns = tcp.GetStream();
                read = ns.EndRead(result);
            }
            catch
            {
                LogStatus("(" + port + ") Error doing GetStream");
                return;
            }
            if (read == 0)
            {
                LogStatus("(" + port + ") Connection closed.");
                if (AttemptReconnect)
                    Reconnect();
                return;
            }

            //incoming bytes 
            byte[] buffer = result.AsyncState as byte[];
            // Copies just the valid part; a read of 20 into an 8192-byte buffer gives a 20-byte
            // array.
            byte[] bytes = buffer.Take(read).ToArray();

            // A chunk of zeros only is neither logged nor parsed.
            if (Encoding.ASCII.GetString(bytes).Trim('\0') == String.Empty)
            {
            }
            else {
                DataLogWrite(bytes);
                try
                {
                    FindMessage(bytes);
                }
                catch (StackOverflowException)
                {
                }
            }
            try
            {
                Array.Clear(buffer, 0, buffer.Length);
                ns.BeginRead(buffer, 0, buffer.Length, ReadMore, buffer);
            }
            catch (IOException)
            {
                LogStatus("(" + port + ") Connection lost.  Will attempt reconnect.");
                Console.WriteLine("Server connection lost.  Will attempt reconnect.");
                Reconnect();
            }
            catch (Exception)
            {
                LogStatus("(" + port + ") Exception reading TCP data.  Will attempt reconnect.");
                Reconnect();
            }
        }


        /// <summary>
        /// Finds the first end of record in the chunk, raises the pending bytes plus the chunk
        /// bytes before it as one line, then recurses on the rest; bytes after the last end of
        /// record stay pending. Example: "AB\r\nC" with CR LF raises "AB" and leaves "C" in
        /// bufferIncoming.
        /// </summary>
        private void FindMessage(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                return;

            // Stays true only while every byte examined is zero, so a chunk with no end of record
            // that is all zeros is dropped instead of buffered.
            bool firstBreak = true;
            string returnstring = string.Empty;

            if (EndOfRecord == null)
            {
                DefaultTerminatingChar();
            }

            // Scanning stops at the first match, because the recursion below handles the rest of
            // the chunk.
            for (int i = 0; i < bytes.Length; i++)
            {
                firstBreak &= bytes[i] == 0x00;

                // A terminator matches at index 0 only when bytes of a line are pending; the byte
                // before it may then be the last one of the previous chunk.
                if (
                        (i > 0 || bufferIncoming.Count > 0) &&
                        (
                            (
                                IsSingleByte &&
                                bytes[i] == EndOfRecord[0]
                            )
                            ||
                            (
                                bytes[i] == EndOfRecord[1] &&
                                (i > 0 ? bytes[i - 1] : bufferIncoming.Last()) == EndOfRecord[0]
                            )
                            ||
                            (
                                bytes[i] == 0 &&
                                EndOfRecord[0] == 0
                            )

                        )
                    )
                {
                    try
                    {
                        // a two-byte end of record leaves its first byte before i
                        bufferIncoming.AddRange(bytes.Take(IsSingleByte || EndOfRecord[0] == 0 ? i : i - 1));
                        // TrimEnd removes the CR that a split terminator leaves behind: after
                        // "AB\r" and then "\nC", the match is at index 0, nothing is added, and
                        // the buffer "AB\r" gives "AB".
                        string line = this.TextEncoding.GetString(bufferIncoming.ToArray(), 0, bufferIncoming.Count).TrimEnd(trim);

                        // Empty lines raise nothing; "\r\n\r\n" matches twice and both lines are
                        // empty.
                        if (line != "")
                        {
                            this.OnMessageArrived(line);
                        }
                        bufferIncoming.Clear();
                    }
                    catch (Exception)
                    {
                        // An exception from decoding or from a MessageArrived handler, both inside
                        // the try, is reported as this conversion error event.
                        OnMessageArrived(new TorrozaTCPeventArgs() { isError = true, text = "Error converting TCP bytes to string" });

                    }
                    // Recursion depth grows with the number of records in one chunk.
                    FindMessage(bytes.Skip(i + 1).ToArray());
                    return;
                }

            }
            // No terminator was found: the whole chunk joins the pending line unless it was all
            // zeros.
            if (!firstBreak)
            {
                bufferIncoming.AddRange(bytes);
            }

        }

        /// <summary>
        /// Same retry loop as TorrozaTCPB, but a successful attempt is also announced through an
        /// isError event.
        /// </summary>
        private void Reconnect()
        {
            bool connectMore = true;
            int attemptCount = 1;
            while (connectMore && AttemptReconnect)
            {
                if (AttemptReconnect)
                {
                    connectMore = !DoStartReading(attemptCount);
                    if (connectMore)
                    {
                        LogStatus(string.Format("Attempt #{0} failed.", attemptCount));
                    }
                    else
                    {
                        string message = "Attempt #{0} success.";
                        OnMessageArrived(new TorrozaTCPeventArgs()
                        {
                            isError = true,
                            text = "Attempt #" + attemptCount + "  success."
                        });
                        Console.WriteLine(message, attemptCount);
                        LogStatus(string.Format(message, attemptCount));
                    }
                    System.Threading.Thread.Sleep(1000);
                    attemptCount++;
                }
            }
        }


        /// <summary>
        /// Stores the line for SendMessageSync and wakes it before raising the event, so the
        /// discardFirst rule does not hide the line from the waiter.
        /// </summary>
        private void OnMessageArrived(string message, byte[] bytes = null)
        {
            nextMessage = String.Copy(message);
            autoEvent.Set();
            OnMessageArrived(new TorrozaTCPeventArgs()
            {
                text = message,
                bytes = bytes,
            });
        }
        /// <summary>
        /// Drops the first event when discardFirst is set and passes every later event to the
        /// subscribers, if there are any.
        /// </summary>
        private void OnMessageArrived(TorrozaTCPeventArgs args = null)
        {
            if (!firstDiscarded && discardFirst)
            {
                firstDiscarded = true;
            }
            else if (MessageArrived != null)
                MessageArrived(this, args);
        }

        /// <summary>
        /// Always ASCII, whatever TextEncoding holds; appendNewline adds CR LF.
        /// </summary>
        public void SendMessage(string message, bool appendNewline = true)
        {
            if (appendNewline)
                SendMessage(System.Text.Encoding.ASCII.GetBytes(message + "\r\n"));
            else
                SendMessage(System.Text.Encoding.ASCII.GetBytes(message));

        }

        /// <summary>
        /// Returns whatever nextMessage holds when the wait ends and then clears it, so the result
        /// is the most recent line raised, or "" if none has been since the last clear.
        /// </summary>
        public string SendMessageSync(string message, bool appendNewline = true)
        {
            string send = (appendNewline) ? message + "\r\n" : message + '\0';
            SendMessage(System.Text.Encoding.ASCII.GetBytes(send));
            autoEvent.WaitOne(SendSyncTimeout);
            string ret = String.Copy(nextMessage);
            nextMessage = string.Empty;
            return ret;
        }

        /// <summary>
        /// Blocks in Reconnect when not connected, writes only to a connected client, and swallows
        /// IOException.
        /// </summary>
        public void SendMessage(byte[] message)
        {
            try
            {
                if (tcp == null || !tcp.Connected)
                {
                    Reconnect();
                }
                TcpClient client = tcp;
                if (client != null && client.Connected)
                {
                    client.GetStream().Write(message, 0, message.Length);
                }
            }
            catch (IOException)
            {

            }
        }

        /// <summary>
        /// Unlike TorrozaTCPB, the file is named with HHmmss, which gives a new file each second.
        /// StreamWriter overwrites the file rather than appending to it.
        /// </summary>
        private StreamWriter GetDataLog()
        {
            if (!DataLogEnabled)
                return null;

            DataLogCurrentDay = DateTime.Now;
            if (dataLog != null)
                dataLog.Close();
            if (string.IsNullOrEmpty(DataLogPrefix))
                DataLogPrefix = "tcplog";

            DataLogPath = string.IsNullOrEmpty(DataLogPath) ?
                AppDomain.CurrentDomain.BaseDirectory + "datalog"
                : DataLogPath;

            // Names the file prefix.port.HHmmss.race, for example tcplog.5000.140712.race at
            // 14:07:12.
            dataLogActiveFile = Path.Combine(DataLogPath, DataLogCurrentDay.ToString("yyyyMMdd"), string.Format("{1}.{2}.{3}.{4}", DataLogPath, DataLogPrefix, port,
                DateTime.Now.ToString("HHmmss"), DataLogSuffix, DataLogCurrentDay.ToString("yyyyMMdd")));
            Directory.CreateDirectory(Path.Combine(DataLogPath, DateTime.Now.ToString("yyyyMMdd")));
            dataLog = new StreamWriter(dataLogActiveFile);
            return dataLog;
        }

        /// <summary>
        /// Adds a timestamped status entry to the day's .log file for this port, swallowing every
        /// failure.
        /// </summary>
        private void LogStatus(string message)
        {
            if (!DataLogEnabled)
                return;
            try
            {
                if (string.IsNullOrEmpty(DataLogPrefix))
                    DataLogPrefix = "tcplog";
                DataLogPath = string.IsNullOrEmpty(DataLogPath) ?
                    AppDomain.CurrentDomain.BaseDirectory + "logs"
                    : DataLogPath;

                // Only arguments 1, 2 and 4 appear in the format, so the name is prefix.port.log,
                // for example tcplog.5000.log.
                string dataLogActiveFile = Path.Combine(DataLogPath, DateTime.Today.ToString("yyyyMMdd"), string.Format("{1}.{2}.{4}",
                    DataLogPath,
                    DataLogPrefix,
                    port,
                    DateTime.Now.ToString("HHmm"),
                    "log",
                    DateTime.Today.ToString("yyyyMMdd")));
                Directory.CreateDirectory(Path.Combine(DataLogPath, DateTime.Now.ToString("yyyyMMdd")));
                // The existence check and the write happen under one static lock, so two instances
                // cannot both take the create path at the same moment.
                lock (locklog)
                {
                    if (!File.Exists(dataLogActiveFile))
                    {
                        File.WriteAllText(dataLogActiveFile, DateTime.Now.ToLongTimeString() + "\t" + message, Encoding.ASCII);
                    }
                    else
                    {
                        File.AppendAllText(dataLogActiveFile, DateTime.Now.ToLongTimeString() + "\t" + message, Encoding.ASCII);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Static, so data log writes from all instances are serialized; LogStatus calls made
        /// inside it then take locklog, always in that order.
        /// </summary>
        static object logLock = new object();

        /// <summary>
        /// Writes an interval header and the chunk as text, suppresses long runs of repeated
        /// chunks, and opens a new file after maxLines writes.
        /// </summary>
        private void DataLogWrite(byte[] bytes)
        {
            if (!DataLogEnabled)
                return;

            lock (logLock)
            {
                try
                {
                    if (dataLog == null)
                    {
                        GetDataLog();

                    }

                    // GetAndGo returns the milliseconds since its last call and restarts the
                    // watch, so the header shows the gap since the previous DataLogWrite, skipped
                    // chunks included.
                    string TimeInterval = string.Format(
                        this.TimeIntervalSyntax,
                        watch.GetAndGo());
                    string outString = "";
                    // When true, byte pairs are reinterpreted as UTF-16 chars by GetString;
                    // otherwise the chunk is decoded with DataLogEncoding. Trailing zeros are
                    // trimmed either way.
                    if (DataLogRawBytes)
                    {
                        outString = GetString(bytes).TrimEnd(trimZero);
                    }
                    else
                    {
                        outString = DataLogEncoding.GetString(bytes).TrimEnd(trimZero);
                    }
                    // Run rule: matching chunks 1 to 9 are written, then skipCount reaches 10 and
                    // chunks are skipped; at 65 one chunk is written and the count resets to 10,
                    // so afterwards one chunk in every 55 is written. Any chunk that does not
                    // match resets the count to 0.
                    bool skip = false;
                    if (string.IsNullOrEmpty(DataLogSkipPrefix) || string.IsNullOrEmpty(DataLogSkipSuffix))
                    {
                    }
                    else if (outString.StartsWith(DataLogSkipPrefix) && outString.EndsWith(DataLogSkipSuffix))
                    {
                        skipCount++;
                        if (skipCount >= 10)
                        {
                            skip = true;
                        }
                        if (skipCount == 65)
                        {
                            skip = false;
                            skipCount = 10;
                        }
                    }
                    else
                    {
                        skipCount = 0;
                    }
                    if (!skip)
                    {
                        // The header is followed by a newline; the chunk text is written with
                        // nothing after it.
                        dataLog.Write(
                          TimeInterval
                              + Environment.NewLine
                              + outString
                          );
                        dataLog.Flush();
                        // Example: with maxLines 2000, the 2001st write triggers GetDataLog, which
                        // closes this file and opens one named for the current second.
                        lineCount++;
                        if (lineCount > maxLines)
                        {
                            lineCount = 0;
                            GetDataLog();
                        }
                    }
                }
                catch (Exception e)
                {
                    LogStatus("error logging data");
                    LogStatus(e.Message);
                    LogStatus(e.StackTrace);
                }
            }
        }


        /// <summary>
        /// Raw UTF-16 bytes, two per char; "AB" gives 4 bytes.
        /// </summary>
        static byte[] GetBytes(string str)
        {
            byte[] bytes = new byte[str.Length * sizeof(char)];
            System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// Each pair of bytes becomes one char; this is the decoder DataLogWrite uses when
        /// DataLogRawBytes is set.
        /// </summary>
        static string GetString(byte[] bytes)
        {
            char[] chars = new char[bytes.Length / sizeof(char)];
            System.Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);
            return new string(chars);
        }

        /// <summary>
        /// Handler signature for MessageArrived; sender is the raising TorrozaTCP instance.
        /// </summary>
        public delegate void MessageArrivedHandler(object sender, TorrozaTCPeventArgs e);
    }

    /// <summary>
    /// Stopwatch helper used to measure the time between data log writes.
    /// </summary>
    public static class TCPExtentions
    {
        /// <summary>
        /// Returns the elapsed milliseconds and restarts the watch, so successive calls measure
        /// consecutive gaps; calls at 0 ms, 250 ms and 400 ms return 250 and then 150.
        /// </summary>
        public static long GetAndGo(this Stopwatch watch)
        {
            long watchVal = watch.ElapsedMilliseconds;

            // Restart zeroes the watch and keeps it running, so the next call counts from this
            // moment.
            watch.Restart();

            return watchVal;
        }
    }

}
