/*
 * Holds a flat, mostly string copy of a DriverInfo for display, built once by Build and not linked
 * to the driver afterward. Some fields are renamed or reformatted on the way: numeric pit counts
 * become text, speeds come from string forms, and gap and trimmed time strings are normalized. Id
 * and RegistrationNumber share one value, as in DriverInfo.
 */
using System;

namespace Norvitro.Lorvolin.Common.Types
{
    public class DriverSummary
    {
        public string Id
        {
            get { return this.RegistrationNumber; }
            set { this.RegistrationNumber = value; }
        }

        public string RegistrationNumber { get; set; }

        public string NumberPadded
        {
            get { return (string.IsNullOrEmpty(this.RegistrationNumber)) ? "" : this.RegistrationNumber.PadLeft(2, '0'); }
        }

        public int Position { get; set; }

        /// <summary>
        /// Uses the telemetry rank when it is positive, otherwise Position; Build copies
        /// RankViaTelemetryOrig, so the result matches the driver's.
        /// </summary>
        public int RankViaTelemetry { get { return (this.RankViaTelemetryOrig > 0) ? this.RankViaTelemetryOrig : this.Position; } }

        public int RankViaTelemetryOrig { get; set; }

        public int Laps { get; set; }

        public int BestLap { get; set; }
        public int QualifyRank { get; set; }

        public string DisplayName { get; set; }

        public string DisplayNameShort { get; set; }
        
        public string DisplayNameShortUC { get { return this.DisplayNameShort.ToUpper(); } }

        public string TotalTimeTrim { get; set; }

        public string LastLapTimeTrim { get; set; }

        public string BestLapTimeTrim { get; set; }

        public string TimeBehindLeaderTrim { get; set; }

        public string LastLapSpeed { get; set; }

        public string BestLapSpeed { get; set; }

        public string BestLapSpeedRounded { get; set; }

        /// <summary>
        /// Build fills this from the driver's BestLapSpeed string, not the numeric TopSpeed.
        /// </summary>
        public string TopSpeed { get; set; }

        /// <summary>
        /// Build fills this from SpeedString, so a zero or negative speed arrives as "---".
        /// </summary>
        public string Speed { get; set; }

        public string SpeedRounded { get; set; }

        public string Brand { get; set; }

        public string Filename { get; set; }

        public string FileChip { get; set; }

        public string FileHeadshot { get; set; }

        public string UrlChip { get; set; }

        public string UrlHeadshot { get; set; }

        public string AvgTime4 { get; set; }
        public string AvgSpeed4 { get; set; }

        public string LapsSinceLastPit { get; set; }

        public string PitStopCount { get; set; }

        /// <summary>
        /// Null trimmed lap times become "", and a gap that trims to ".0000" or "0.0000" becomes
        /// "---"; trimTime turns a raw "0.0000" into ".0000", so that form covers a zero gap.
        /// Otherwise "laps" in the gap is upper-cased. FileChip and FileHeadshot stay null.
        /// </summary>
        public static DriverSummary Build(DriverInfo driver)
        {
            return new DriverSummary()
            {
                RegistrationNumber = driver.RegistrationNumber,
                Position = driver.Position,
                DisplayName = driver.DisplayName,
                DisplayNameShort = driver.DisplayNameShort,
                TotalTimeTrim = driver.TotalTimeTrim,
                LastLapTimeTrim = (driver.LastLapTimeTrim == null) ? "" : driver.LastLapTimeTrim,
                BestLapTimeTrim = (driver.BestLapTimeTrim == null) ? "" : driver.BestLapTimeTrim,
                TimeBehindLeaderTrim = ((driver.TimeBehindLeaderTrim == null || driver.TimeBehindLeaderTrim == ".0000" || driver.TimeBehindLeaderTrim == "0.0000") ? "---" : driver.TimeBehindLeaderTrim.Replace("laps", "LAPS")),
                Filename = driver.Filename,
                Laps = driver.Laps,
                BestLap = driver.BestLap,
                LastLapSpeed = driver.LastLapSpeed,
                BestLapSpeed = driver.BestLapSpeed,
                BestLapSpeedRounded = driver.BestLapSpeedRounded,
                RankViaTelemetryOrig = driver.RankViaTelemetryOrig,
                TopSpeed = driver.BestLapSpeed,
                Speed = driver.SpeedString,
                SpeedRounded = driver.SpeedRounded.ToString(),
                UrlChip = driver.UrlChip,
                UrlHeadshot = driver.UrlHeadshot,
                AvgSpeed4 = driver.AvgSpeed4,
                AvgTime4 = driver.AvgTime4,
                Brand = driver.Brand,
                LapsSinceLastPit = driver.LapsSinceLastPit.ToString(),
                PitStopCount = driver.PitStopCount.ToString()
            };
        }
    }
}
