/*
 * Exposes the registered RaceSimulator over HTTP: /play and /resume resume it, /pause pauses it,
 * /restart rewinds or replays it, and /settings returns its folder, file, port and rate. Each
 * handler resolves the simulator from the container. When the race replay was not enabled, the
 * handlers do nothing and /settings returns null.
 */
using ServiceStack;

namespace Norvitro.Lorvolin.RaceSim.Services
{
    /// <summary>
    /// Play, pause and restart routes of the running replay.
    /// </summary>
    [Route("/play")]
    [Route("/resume")]
    public class RaceSimActionPlay : IReturnVoid { }

    [Route("/pause")]
    public class RaceSimActionPause : IReturnVoid { }

    [Route("/restart")]
    public class RaceSimActionRestart : IReturnVoid { }

    public class RaceSimSettingsService : Service
    {
        public void Any(RaceSimActionPlay request)
        {
            TryResolve<RaceSimulator>()?.Resume();
        }
        public void Any(RaceSimActionPause request)
        {
            TryResolve<RaceSimulator>()?.Pause();
        }
        public void Any(RaceSimActionRestart request)
        {
            TryResolve<RaceSimulator>()?.Restart();
        }
        /// <summary>
        /// The request's own fields are never read; the request only serves as the route DTO.
        /// </summary>
        public RaceSimSettings Any(RaceSimSettings request)
        {
            RaceSimulator race = TryResolve<RaceSimulator>();
            if (race == null)
                return null;
            // The rate is truncated to an int, so 1.5 is reported as 1.
            return new RaceSimSettings { racefileFolder = race.DatalogPath, racefile = race.RaceFile, port = race.Port.ToString(), playbackrate = (int)race.PlaybackRate };
        }
    }

    /// <summary>
    /// Route DTO for settings, answered with the running replay's settings.
    /// </summary>
    [Route("/settings")]
    public class RaceSimSettings
    {
        public string racefileFolder { get; set; }
        public string racefile { get; set; }
        public string port { get; set; }
        public int playbackrate { get; set; }
    }

}
