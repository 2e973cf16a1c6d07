using ServiceStack;

namespace Norvitro.Lorvolin.RaceSim.Services
{
    /// <summary>
    /// Play, pause and restart routes whose handlers have empty bodies.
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

        }
        public void Any(RaceSimActionPause request)
        {

        }
        public void Any(RaceSimActionRestart request)
        {

        }
    }

    /// <summary>
    /// Route DTO for settings; as a non-public class with no handler it is not served by
    /// RaceSimSettingsService.
    /// </summary>
    [Route("/settings")]
    class RaceSimSettings
    {
        public string racefileFolder { get; set; }
        public string racefile { get; set; }
        public string port { get; set; }
        public int playbackrate { get; set; }
    }

}
