/*
 * Starts the simulator process. It reads its settings from app configuration, and for each enabled
 * feed it builds a simulator, sends that simulator's MessageSent events to the console, and starts
 * its replay on a background thread. The ServiceStack host is then initialized and started on the
 * configured port and root path. The main thread then sleeps forever.
 */
using System;
using ServiceStack;
using ServiceStack.Configuration;
using ServiceStack.Logging;
using ServiceStack.Text;
using System.Threading;
using Norvitro.DataPlatform.API;
using System.IO;

namespace Norvitro.Lorvolin.RaceSim
{
    class Program
    {

        /// <summary>
        /// Reads settings, optionally starts the race and Cosworth replays, then starts the HTTP host
        /// and blocks forever.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {

                AppSettings appSettings = new AppSettings();
                Licensing.RegisterLicense("YOUR_SERVICESTACK_LICENSE_KEY");
                var appHost = new AppHost(); // Create a new App Host

                TypeSerializer.Print("Running {0} in Console mode", new object[]{});
                string rootPath = appSettings.Get<string>("root", "/");
                int portNum = appSettings.Get<int>("port", 9092);
                int raceSimPort = appSettings.Get<int>("portRaceSim", 565);
                // Read as an integer, so configuration cannot give a fractional rate such as 0.5,
                // even though both simulators accept one.
                int playbackRate = appSettings.Get<int>("playbackRate", 1);
                bool loopFile = appSettings.Get<bool>("loopfile", true);
                string datalogPath = appSettings.Get<string>("datalog_path", "");

                bool startRaceSim = appSettings.Get<bool>("rmon:enable", false);
                if (startRaceSim)
                {
                    RaceSimulator race = new RaceSimulator();
                    race.Port = raceSimPort;
                    race.PlaybackRate = playbackRate;
                    race.LoopFile = loopFile;
                    race.DatalogPath = datalogPath;
                    // A file given on the command line wins over datalog_file, but only its file
                    // name is kept. Start looks for that name under DatalogPath, or under the
                    // datalog folder, when it is not a file in the working directory.
                    race.RaceFile = (args.Length > 0) ? Path.GetFileName(args[0]) : appSettings.Get<string>("datalog_file", "");
                    race.IgnoreUntilFirst = appSettings.Get<string>("ignoreuntilfirst", "");
                    race.IgnoreUntil = appSettings.Get<int>("ignoreuntil", 0);
                    race.IsNewlineTerminated = appSettings.Get<string>("isNewLineTerminated", "auto");
                    race.IgnoreTelem = appSettings.Get<bool>("ignoretelem", false);
                    race.MessageSent += race_MessageSent;
                    // The replay runs on its own thread, so the HTTP host below starts beside it.
                    new Thread(() => race.Start()) { IsBackground = true }.Start();
                    // Registered before appHost.Init, so the play, pause, restart and settings
                    // routes can resolve this instance.
                    appHost.Container.Register(race);
                }

                // The Cosworth replay shares playbackRate and loopfile with the race replay but
                // has its own port and file. It is never registered in the container, so the HTTP
                // routes cannot control it.
                if (appSettings.Get<bool>("cosworth:enable", false))
                {
                    CosworthSimulator cosworth = new CosworthSimulator();
                    cosworth.Port = appSettings.Get<int>("portCosworthSim", 59001);
                    cosworth.PlaybackRate = playbackRate;
                    cosworth.LoopFile = loopFile;
                    cosworth.RaceFile = appSettings.Get<string>("cosworth:datalog_file", "");
                    cosworth.MessageSent += race_CosworthSimulatorMessageSent;
                    new Thread(() => cosworth.Start()) { IsBackground = true }.Start();
                }

                appHost.Init(); // Initialize ServiceStack
                string listeningOn = StringExtensions.Fmt("http://*:{0}/{1}", portNum, rootPath.TrimStart('/'));
                appHost.Start(listeningOn);
                
                // Keeps the process alive, because both replay threads are background threads and
                // would stop if Main returned.
                Thread.Sleep(Timeout.Infinite);

            }
            catch (Exception ex)
            {
                
                throw ex;
            }
        }
        private static void race_MessageSent(object sender, RaceSimEventArgs e) 
        {
            // Messages over 100 characters are cut to their first 100. Shorter ones have their
            // 0x02 and 0x04 characters removed and are trimmed.
            Console.Write("{0} ms >>> {1}\r\n", e.delay, e.message.HasValue() && e.message.Length > 100 ? e.message.Substring(0, 100) : e.message.Replace("\x02", "").Replace("\x04", "").Trim());
        }

        private static void race_CosworthSimulatorMessageSent(object sender, RaceSimEventArgs e)
        {
            Console.Write("\r\n{0} ms COSWORTH >>> {1}\r\n", e.delay, e.message);
        }
    }

}
