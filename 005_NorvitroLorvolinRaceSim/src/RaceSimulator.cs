/*
 * Replays recorded feed files to clients of a TCP server at the recorded pace. CosworthSimulator
 * reads a binary file byte by byte, cuts it into frames at a four-byte marker and sends each frame
 * with a fixed 50 ms gap. RaceSimulator reads a text file line by line, takes its delays from
 * timestamps or ~:n:~ markers, and sends each record; it can optionally skip records until a start
 * time or a prefix. Both choose a file in Start, replay it while LoopFile is set and report each
 * send through MessageSent. RaceSimulator's playing event and restart flag let other threads
 * pause, resume or rewind it.
 */
using Norvitro.DataPlatform.API;
using Norvitro.Utils.TCP;
using System;
using System.Threading;
using ServiceStack.Logging;
using System.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using ServiceStack;

namespace Norvitro.Lorvolin.RaceSim
{
    /// <summary>
    /// Binary replay with no pause or restart; Start looks for its file in the datalog_cosworth
    /// folder.
    /// </summary>
    class CosworthSimulator
    {
        #region properties
        public int Port { get; set; }
        public string RaceFile { get; set; }
        /// <summary>
        /// Every delay is divided by this value, so 2 halves each wait and 0.5 doubles it. A value
        /// of 0 is replaced by 1 before use.
        /// </summary>
        public double PlaybackRate { get; set; }
        public System.Text.Encoding RaceFileEncoding { get; set; }
        public bool LoopFile { get; set; }
        public bool KillDoubleByte { get; set; }
        public string DatalogPath { get; set; }
        #endregion

        #region events
        public delegate void MessageSentHandler(object sender, RaceSimEventArgs e);
        public event MessageSentHandler MessageSent;
        #endregion

        public CosworthSimulator()
        {
            Port = 59001;
            PlaybackRate = 1;
            RaceFileEncoding = System.Text.Encoding.ASCII;
            LoopFile = true;
            KillDoubleByte = true;
        }

        TorrozaTCPServer server = null;

        /// <summary>
        /// Starts the TCP server, then uses RaceFile if it is set. Otherwise, with no DatalogPath,
        /// it takes the last-named file in datalog_cosworth, or the first *.race file anywhere
        /// below the base directory when that folder is missing. If DatalogPath is set and RaceFile
        /// is empty, no file is chosen and nothing plays. The replay runs on the calling thread.
        /// </summary>
        public void Start(string path = "")
        {
            server = new TorrozaTCPServer("/api", 0x400, 0x4000) { Port = Port };

            server.Start();
            string filePath = RaceFile;
            if (string.IsNullOrEmpty(RaceFile))
            {
                if (string.IsNullOrEmpty(DatalogPath))
                {
                    if (Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "datalog_cosworth"))
                    {
                        DirectoryInfo d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory + "datalog_cosworth");
                        FileInfo[] Files = d.GetFiles(); 
                        if (Files == null || Files.Count() == 0)
                        {
                            DirectoryInfo[] d2 = d.GetDirectories();
                            if (d2 != null && d2.Count() > 0)
                            { 
                            }
                        }
                        else
                        {
                            // Names compare as strings, so log_9 sorts after log_20 and would be
                            // picked first.
                            filePath = Files.OrderByDescending(f => f.Name).First().FullName;                        
                        }

                    }
                    else
                    {
                        var files = Directory.EnumerateFiles(AppDomain.CurrentDomain.BaseDirectory, "*.race", SearchOption.AllDirectories);
                        if (files != null && files.Count() > 0)
                        {
                            filePath = files.First();
                        }
                    }
                }
                else
                { 
                    
                }

            }
            StartRunFile(filePath);
        }

        public void StartRunFile(string path)
        {
            RunFile(path);
        }

        /// <summary>
        /// Fills an 8192-byte buffer one byte at a time and sends a frame each time the last four
        /// bytes match endByteMatch. The marker is left out of the frame and copied to the start of
        /// the next buffer, so every frame after the first begins with it. Bytes after the last
        /// marker go out as a final frame at end of file.
        /// </summary>
        private void RunFile(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;
            if (!File.Exists(path))
                return;

            // The frame delimiter: a frame ends wherever these four bytes appear in this order.
            Byte[] endByteMatch = new Byte[] { 0x6D, 0x5D, 0x0a, 0x82 };

            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    do
                    {
                        OnSend(0, "----------------------------------------------------------");
                        OnSend(0, "--------------- Start Cosworth Race File -----------------");
                        OnSend(0, path);
                        OnSend(0, "----------------------------------------------------------");

                        Byte[] buffer = new Byte[8192];
                        int msDelay = 50;

                        int count = 0;
                        while (fs.CanRead)
                        {
                            // Reading one byte at a time lets the marker be tested at every
                            // position.
                            int read = fs.Read(buffer, count, 1);
                            if (read == 0)
                                break;
                            count += read;

                            if (count > 10)
                            {
                                // A match counts only above 10 bytes. Since count restarts at 4,
                                // the next marker must end at least seven bytes after the previous
                                // one, its own four bytes included.
                                if (buffer[count - 4] == endByteMatch[0]
                                & buffer[count - 3] == endByteMatch[1]
                                & buffer[count - 2] == endByteMatch[2]
                                & buffer[count - 1] == endByteMatch[3])
                                {
                                    Byte[] frame = buffer.Take(count - 4).ToArray();

                                    server.SendMessage(frame);
                                    OnSend(msDelay, BitConverter.ToString(frame));

                                    count = 4;
                                    buffer = new Byte[8192];
                                    endByteMatch.CopyTo(buffer, 0);
                                    // The wait follows the send, so each frame is followed by 50
                                    // ms divided by PlaybackRate.
                                    ApplyPlaybackRate(msDelay);
                                }

                            }

                        }

                        Byte[] tmpFinal = new Byte[count];
                        Array.Copy(buffer, tmpFinal, count);
                        server.SendMessage(tmpFinal);
                        OnSend(msDelay, BitConverter.ToString(tmpFinal));
                        // Rewinding lets the do-while replay from the first byte; when LoopFile is
                        // false, the method returns after one pass.
                        fs.Position = 0;

                    } while (LoopFile);
                    return;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sleeps interval / PlaybackRate milliseconds; for example, 50 at rate 2 waits 25 ms. A
        /// rate of 0 is replaced by 1 and stored.
        /// </summary>
        public void ApplyPlaybackRate(int interval)
        {
            if (PlaybackRate == 0)
                PlaybackRate = 1;

            Thread.Sleep(TimeSpan.FromMilliseconds(interval / PlaybackRate));
        }



        /// <summary>
        /// Always returns an empty string.
        /// </summary>
        public static string FindFile()
        {
            string filePath = "";
            return filePath;
        }

        #region INTERNALS

        /// <summary>
        /// Raises MessageSent only when a handler is attached. Handlers run synchronously on the
        /// replay thread, so a slow handler holds back the next send.
        /// </summary>
        private void OnSend(int delay, string message)
        {
            if (MessageSent != null)
            {
                MessageSent(this, new RaceSimEventArgs() { delay = delay, message = message });
            }
        }
        #endregion
    }

    /// <summary>
    /// Text replay that other threads can pause, resume and restart through playing and restart.
    /// </summary>
    class RaceSimulator
    {
        #region properties
        public int Port { get; set; }
        public string RaceFile { get; set; }
        public double PlaybackRate { get; set; }
        public System.Text.Encoding RaceFileEncoding { get; set; }
        public bool LoopFile { get; set; }
        public bool KillDoubleByte { get; set; }
        public string DatalogPath { get; set; }
        /// <summary>
        /// When set, ' &gt;&gt;&gt; ' records are skipped until a payload starts with this text. It
        /// is then cleared, so it only takes effect on the first pass of a loop.
        /// </summary>
        public string IgnoreUntilFirst { get; set; }
        /// <summary>
        /// When above 0, lines whose first four characters parse to a smaller integer are skipped.
        /// The first line at or above it sets this back to 0.
        /// </summary>
        public int IgnoreUntil { get; set; }
        /// <summary>
        /// Accepts 'auto', 'true' or 'false', with case ignored, and is read once per pass to
        /// decide whether sent lines get \r\n. Any other value keeps the last decision.
        /// </summary>
        public string IsNewlineTerminated { get; set; }
        public bool IgnoreTelem { get; set; }
        /// <summary>
        /// Holds the decision taken from IsNewlineTerminated; it stays true until the first sent
        /// line of a pass is seen.
        /// </summary>
        private bool isNewlineTerminated = true;
        #endregion

        #region events
        public delegate void MessageSentHandler(object sender, RaceSimEventArgs e);
        public event MessageSentHandler MessageSent;
        #endregion

        public RaceSimulator()
        {
            Port = 565;
            PlaybackRate = 1;
            RaceFileEncoding = System.Text.Encoding.ASCII;
            LoopFile = true;
            KillDoubleByte = true;
            IsNewlineTerminated = "auto";
            isNewlineTerminated = true;
        }

        TorrozaTCPServer server = null;
        /// <summary>
        /// Starts signalled so playback begins at once. Pause resets it, so RunFile blocks before
        /// its next line until Resume sets it again.
        /// </summary>
        ManualResetEvent playing = new ManualResetEvent(true);
        /// <summary>
        /// Set by Restart. RunFile checks it before each line and rewinds; StartRunFile checks it
        /// after a run ends.
        /// </summary>
        bool restart = false;
        /// <summary>
        /// True from the start of StartRunFile until its loop ends; runningFile keeps the last path
        /// given, so Restart can replay it.
        /// </summary>
        bool running = false;
        string runningFile = null;

        public void Pause()
        {
            playing.Reset();
        }

        public void Resume()
        {
            playing.Set();
        }

        /// <summary>
        /// A running replay starts its file again from the first line; one that has ended is
        /// played again on a new thread.
        /// </summary>
        public void Restart()
        {
            // Before any file has run, the flag is only stored. The first RunFile then clears it
            // at its first line, and its rewind changes nothing.
            if (running || runningFile == null)
            {
                restart = true;
            }
            else
            {
                running = true;
                // restart is left as it was. If it is still set, the new run clears it on its
                // first line.
                new Thread(() => StartRunFile(runningFile)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Starts the TCP server, then picks a file. A set RaceFile is tried as given and then
        /// under DatalogPath. Otherwise it takes the last-named file in the datalog folder, or else
        /// the first *.race file and then the first datalog.* file, searched recursively under
        /// DatalogPath or, with no DatalogPath and no datalog folder, under the base directory. The
        /// replay then runs on the calling thread.
        /// </summary>
        public void Start(string path = "")
        {
            server = new TorrozaTCPServer("/api", 0x400, 0x4000) { Port = Port };

            server.Start();
            string filePath = RaceFile;
            if (string.IsNullOrEmpty(RaceFile))
            {
                if (string.IsNullOrEmpty(DatalogPath))
                {
                    if (Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "datalog"))
                    {
                        DirectoryInfo d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory + "datalog");
                        FileInfo[] Files = d.GetFiles();
                        if (Files == null || Files.Count() == 0)
                        {
                            DirectoryInfo[] d2 = d.GetDirectories();
                            if (d2 != null && d2.Count() > 0)
                            { }
                        }
                        else
                        {
                            filePath = Files.OrderByDescending(f => f.Name).First().FullName;
                        }
                    }
                    else
                    {
                        var files = Directory.EnumerateFiles(AppDomain.CurrentDomain.BaseDirectory, "*.race", SearchOption.AllDirectories);
                        if (files != null && files.Count() > 0)
                        {
                            filePath = files.First();
                        }
                        else
                        {
                            files = Directory.EnumerateFiles(AppDomain.CurrentDomain.BaseDirectory, "datalog.*", SearchOption.AllDirectories);
                            if (files != null && files.Count() > 0)
                            {
                                filePath = files.First();
                            }
                        }
                    }

                }
                else
                {
                    var files = Directory.EnumerateFiles(DatalogPath, "*.race", SearchOption.AllDirectories);
                    if (files != null && files.Count() > 0)
                    {
                        filePath = files.First();
                    }
                    else
                    {
                        files = Directory.EnumerateFiles(DatalogPath, "datalog.*", SearchOption.AllDirectories);
                        if (files != null && files.Count() > 0)
                        {
                            filePath = files.First();
                        }
                    }
                }
            }
            else
            {
                // A RaceFile that is not a path on disk is tried relative to DatalogPath,
                // defaulting to the datalog folder.
                if (!File.Exists(filePath))
                {
                    // Storing the default here also makes /settings report it as racefileFolder.
                    if (!DatalogPath.HasValue())
                    {
                        DatalogPath = AppDomain.CurrentDomain.BaseDirectory + "datalog";
                    }
                    string filePath2 = Path.Combine(DatalogPath, filePath);

                    if (File.Exists(filePath2))
                    {
                        filePath = filePath2;
                    }
                    
                }
            }

            // When no file is found, this reports on MessageSent instead of throwing, so the host
            // keeps running with nothing played.
            if (File.Exists(filePath))
            {
                StartRunFile(filePath);
            }
            else
            {
                OnSend(0, "Could not find a file to run.");
            }
        }

        /// <summary>
        /// Replays the file while LoopFile is set. A pass in which IgnoreUntil skipped every line,
        /// or the file was empty, ends the loop, since another pass would skip them all again.
        /// </summary>
        public void StartRunFile(string path)
        {
            bool played = false;
            runningFile = path;
            running = true;
            do
            {
                OnSend(0, "--------------- Start Race File -----------------");
                OnSend(0, path);
                OnSend(0, (IgnoreUntil > 0 ? "    IgnoreUntil has a value of " + IgnoreUntil : "    IgnoreUntil has no value set"));
                OnSend(0, (IgnoreUntilFirst.HasValue() ? "    IgnoreUntilFirst has a value of " + IgnoreUntilFirst : "    IgnoreUntilFirst has no value set"));
                OnSend(0, "-------------------------------------------------");
                // RunFile returns true when at least one line was not skipped.
                played = RunFile(path);
                if (!played)
                {
                    break;
                }
            } while (LoopFile & played);
            running = false;
            // A restart asked for while the last line was played is not lost.
            if (restart)
                Restart();
        }

        /// <summary>
        /// Reads the file line by line and sorts each line into one of four kinds: a bare ~:n:~
        /// marker, text ending in a marker, a timestamped ' &gt;&gt;&gt; ' record, or a plain line.
        /// Marker text goes out with SendMessage before its wait, while records and plain lines go
        /// out at once with BroadcastMessage. It returns false when the file is missing, cannot be
        /// opened, or had every line skipped. An exception inside one line drops that line, and
        /// reading goes on.
        /// </summary>
        private bool RunFile(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            if (!File.Exists(path))
                return false;

            // isAllSkipped turns false at the first line that gets past the IgnoreUntil check;
            // skipCount feeds the status messages.
            bool isAllSkipped = true;
            int skipCount = 0;

            StreamReader raceFile = null;
            try
            {
                raceFile = new StreamReader(path, RaceFileEncoding);
            }
            catch (Exception)
            {
                return false;
            }
            string line = string.Empty;

            try
            {
                TimeSpan lastTime = TimeSpan.FromSeconds(0);
                StringBuilder sb = new StringBuilder();
                // The delay of the last marker or record, reported with the next sb send; it
                // starts at 100 ms.
                int playbackDelay = 100;

                bool skipLine = false;
                // Makes the newline decision on the first record or plain line of this pass only.
                bool applyNewlinelogic = true;
                while (!raceFile.EndOfStream)
                {
                    // Blocks while paused; a restart asked for during the pause takes effect right
                    // after Resume.
                    playing.WaitOne();
                    if (restart)
                    {
                        restart = false;
                        // The buffered data must be discarded before the stream moves back, or
                        // lines already read ahead would still be returned.
                        raceFile.DiscardBufferedData();
                        raceFile.BaseStream.Position = 0;
                    }
                    try
                    {
                        line = raceFile.ReadLine();
                        if (KillDoubleByte)
                        {
                            // Removes NUL characters; for example, 'A\0B\0' becomes 'AB'.
                            line = line.Replace("\0", "");
                        }

                        //ignore until
                        if (IgnoreUntil > 0)
                        {
                            // A line of 15 characters or fewer, or one whose first four characters
                            // are not a number, keeps the previous skip decision. In a ' >>> '
                            // record these characters are the hours and minutes, so with
                            // IgnoreUntil 1200 a line starting 1159 is skipped and one starting
                            // 1200 ends skipping.
                            if (line.HasValue() && line.Length > 15)
                            {
                                int time = 0;
                                if (int.TryParse(line.Substring(0, 4), out time))
                                {
                                    if (time < IgnoreUntil)
                                    {
                                        skipLine = true;
                                        skipCount++;
                                    }
                                    else
                                    {
                                        skipLine = false;
                                        IgnoreUntil = 0;
                                        OnSend(0, "skipped (time) :" + skipCount);
                                        skipCount = 0;
                                    }
                                }

                            }
                        }

                        if (skipLine)
                        {
                            continue;
                        }

                        isAllSkipped = false;

                        if (string.IsNullOrEmpty(line))
                        {
                            continue;
                        }

                        // A bare marker such as '~:250:~' first sends any text gathered in sb,
                        // then waits 250 ms divided by PlaybackRate.
                        if (line.StartsWith("~:") && line.EndsWith(":~"))
                        {
                            string timeString = "";
                            if (sb.Length > 0)
                            {
                                timeString = sb.ToString();
                                server.SendMessage(timeString);
                                OnSend(playbackDelay, sb.ToString());
                            }
                            sb.Clear();

                            timeString = line.Substring(2, line.Length - 4).Trim();

                            // A marker that is not a number throws here. The catch drops the line
                            // after sb has already been sent and cleared.
                            playbackDelay = int.Parse(timeString);

                            ApplyPlaybackRate(playbackDelay);



                        }
                        else if (line.Contains("~:") && line.Contains(":~"))
                        {
                            string timeString = "";
                            // For 'ABC~:100:~', 'ABC' is sent and then the 100 ms wait follows.
                            // Everything from the first '~:' to the end is taken as the marker,
                            // with two characters cut from each end.
                            timeString = line.Substring(0, line.IndexOf("~:"));
                            sb.Append(timeString);

                            if (sb.Length > 0)
                            {
                                server.SendMessage(sb.ToString());
                                OnSend(playbackDelay, sb.ToString());
                            }
                            sb.Clear();

                            timeString = line.Substring(line.IndexOf("~:"));
                            timeString = timeString.Substring(2, timeString.Length - 4).Trim();

                            playbackDelay = int.Parse(timeString);

                            ApplyPlaybackRate(playbackDelay);

                        }
                        else
                        {
                            // Expects the form 'hhmmss.fff >>> payload': the first ten characters
                            // are the time, and the payload starts at index 15.
                            if (line.Contains(" >>> "))
                            {
                                string timeString = line.Substring(0, 10);

                                line = line.Substring(15);

                                //Making sure all \r\n strings are replaced by a proper \r\n eol;
                                line = line.Replace("\r\n", Environment.NewLine);

                                //Some record may duplicate \r
                                line = line.Replace("\\r", "\r");

                                //ignore until
                                if (IgnoreUntilFirst.HasValue())
                                {
                                    // These skips come after isAllSkipped was cleared, so a prefix
                                    // that never matches does not stop the loop. Only the payload
                                    // is compared.
                                    if (!line.StartsWith(IgnoreUntilFirst))
                                    {
                                        skipCount++;
                                        continue;
                                    }
                                    else
                                    {
                                        IgnoreUntilFirst = "";
                                        OnSend(0, "skipped (first) :" + skipCount);
                                    }
                                }

                                if (applyNewlinelogic)
                                {
                                    applyNewlinelogic = false;
                                    // In auto mode, only a first payload starting with 0x02 turns
                                    // the \r\n suffix off; '$', '<' or anything else keeps it on.
                                    if (IsNewlineTerminated.EqualsIgnoreCase("auto"))
                                    {
                                        //auto is buggy as some records end with a carriage return.
                                        if (line.StartsWith("$") || line.StartsWith("<"))
                                            isNewlineTerminated = true;
                                        else if (line.StartsWith("\x02", StringComparison.Ordinal))
                                            isNewlineTerminated = false;
                                        else
                                            isNewlineTerminated = true;
                                    }
                                    else if (IsNewlineTerminated.EqualsIgnoreCase("true"))
                                        isNewlineTerminated = true;
                                    else if (IsNewlineTerminated.EqualsIgnoreCase("false"))
                                        isNewlineTerminated = false;
                                }

                                // For example, '123045.250' gives 12:30:45 plus 250 ms: characters
                                // 7 to 9 are the milliseconds, and the dot at index 6 is not read.
                                var time = TimeSpan.ParseExact(timeString.Substring(0, 6), "hhmmss", CultureInfo.InvariantCulture);
                                time = time.Add(TimeSpan.FromMilliseconds(int.Parse(timeString.Substring(7, 3))));
                                // While lastTime is zero, at the first record or after a record
                                // stamped 000000.000, the current time becomes the reference, so
                                // that record's delay is 0.
                                if (lastTime.TotalSeconds == 0)
                                    lastTime = time;


                                // With IgnoreTelem set, '$P' payloads are not sent but still move
                                // lastTime forward, so the next record waits only for the gap
                                // since the dropped one.
                                if (IgnoreTelem && line.StartsWith("$P"))
                                {
                                    lastTime = time;
                                    continue;
                                }

                                // Records at 12:30:45.250 and 12:30:46.000 give 750 ms, slept as
                                // 375 ms at rate 2. A time earlier than the last gives a negative
                                // delay and no wait.
                                playbackDelay = (int)(time - lastTime).TotalMilliseconds;


                                if (playbackDelay > 0)
                                    ApplyPlaybackRate(playbackDelay);

                                // The \r\n is added only to what is broadcast; OnSend gets the
                                // bare payload.
                                server.BroadcastMessage(isNewlineTerminated ? line + "\r\n" : line);
                                OnSend(playbackDelay, line);

                                lastTime = time;
                            }
                            else
                            {
                                // A line with neither a marker nor ' >>> ' is broadcast as it is,
                                // reported with 100 ms, and followed by a fixed 50 ms wait divided
                                // by PlaybackRate.
                                if (applyNewlinelogic)
                                {
                                    applyNewlinelogic = false;
                                    if (IsNewlineTerminated.EqualsIgnoreCase("auto"))
                                    {
                                        //auto is buggy as some records end with a carriage return.
                                        if (line.StartsWith("$") || line.StartsWith("<"))
                                            isNewlineTerminated = true;
                                        else if (line.StartsWith("\x02", StringComparison.Ordinal))
                                            isNewlineTerminated = false;
                                        else
                                            isNewlineTerminated = true;
                                    }
                                    else if (IsNewlineTerminated.EqualsIgnoreCase("true"))
                                        isNewlineTerminated = true;
                                    else if (IsNewlineTerminated.EqualsIgnoreCase("false"))
                                        isNewlineTerminated = false;
                                }
                                server.BroadcastMessage(isNewlineTerminated ? line +"\r\n" : line);
                                OnSend(100, line);
                                ApplyPlaybackRate(50);
                            }
                        }

                    }
                    catch (Exception)
                    {

                    }
                }
                if (sb.Length > 0)
                {
                    server.SendMessage(sb.ToString());
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            if (isAllSkipped)
            {
            
                // Reports the skip count along with the IgnoreUntil and IgnoreUntilFirst values
                // still set, which show why nothing played.
                OnSend(0, "All lines skipped. (" + skipCount + ") " + IgnoreUntil + "/" + IgnoreUntilFirst);
            }

            return !isAllSkipped;
        }

        /// <summary>
        /// Delays above 15000 ms and delays of 5 ms or less are not waited at all; otherwise it
        /// sleeps interval / PlaybackRate. For example, 300 at rate 1.5 sleeps 200 ms, while 20000
        /// returns at once. A rate of 0 or below is replaced by 1 and stored.
        /// </summary>
        public void ApplyPlaybackRate(int interval)
        {
            if (interval > 15000)
                return;

            if (PlaybackRate <= 0)
                PlaybackRate = 1;

            double d = (interval / PlaybackRate);
            if (interval > 5)
                Thread.Sleep(TimeSpan.FromMilliseconds(d));
        }

        public static string FindFile()
        {
            string filePath = "";
            return filePath;
        }

        #region INTERNALS

        /// <summary>
        /// Handlers run synchronously on the replay thread, between sends.
        /// </summary>
        private void OnSend(int delay, string message)
        {
            if (MessageSent != null)
            {
                MessageSent(this, new RaceSimEventArgs() { delay = delay, message = message });
            }
        }
        #endregion
    }
}
