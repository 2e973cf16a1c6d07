/*
 * Stores optional limits for recent-lap and telemetry values under one numeric Id; each limit is
 * nullable, so any of them can be left without a value.
 */
namespace Norvitro.Lorvolin.Common.Types
{
    public class RaceSettings
    {
        public long Id { get; set; }

        public int? RecentLapMinLapSpeed { get; set; }
        public int? RecentLapMaxLapTime { get; set; }
        public int? TelemetryMaxLapSpeed { get; set; }
        public int? TelemetryMaxThrottle { get; set; }
        public int? TelemetryMaxRPM { get; set; }
    }
}
