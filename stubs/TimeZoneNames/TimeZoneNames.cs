// Stand-in for the TimeZoneNames library (not served on NuGet here): time-zone abbreviations from
// NodaTime's tzdb data, e.g. "Eastern Standard Time" gives EST and EDT.
using System;
using System.Linq;
using NodaTime;
using NodaTime.TimeZones;

namespace TimeZoneNames
{
    public class TimeZoneValues
    {
        public string Generic { get; set; }
        public string Standard { get; set; }
        public string Daylight { get; set; }
    }

    public static class TimeZoneNames
    {
        /// <summary>
        /// The abbreviations of a Windows time zone id's standard and daylight intervals in the
        /// current year; null when the id is unknown. tzdb has no generic abbreviations.
        /// </summary>
        public static TimeZoneValues GetAbbreviationsForTimeZone(string timeZoneId, string languageCode)
        {
            var source = TzdbDateTimeZoneSource.Default;
            string tzdbId;
            if (timeZoneId == null || !source.WindowsMapping.PrimaryMapping.TryGetValue(timeZoneId, out tzdbId))
                return null;
            var zone = source.ForId(tzdbId);
            int year = DateTime.UtcNow.Year;
            var intervals = zone.GetZoneIntervals(Instant.FromUtc(year, 1, 1, 0, 0), Instant.FromUtc(year + 1, 1, 1, 0, 0)).ToList();
            var standard = intervals.FirstOrDefault(i => i.Savings == Offset.Zero);
            var daylight = intervals.FirstOrDefault(i => i.Savings != Offset.Zero);
            return new TimeZoneValues
            {
                Standard = standard == null ? null : standard.Name,
                Daylight = daylight == null ? null : daylight.Name,
            };
        }
    }
}
