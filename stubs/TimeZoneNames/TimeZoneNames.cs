// Stand-in for the TimeZoneNames library (not served on NuGet here): time-zone abbreviations from
// NodaTime's tzdb data, e.g. "Eastern Standard Time" or "America/New_York" gives EST.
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
    }

    public static class TimeZoneNames
    {
        /// <summary>
        /// The abbreviation of a Windows or IANA time zone id's standard interval in the current
        /// year; null when the id is unknown. tzdb has no generic abbreviations.
        /// </summary>
        public static TimeZoneValues GetAbbreviationsForTimeZone(string timeZoneId, string languageCode)
        {
            var source = TzdbDateTimeZoneSource.Default;
            string tzdbId;
            if (timeZoneId == null)
                return null;
            if (!source.WindowsMapping.PrimaryMapping.TryGetValue(timeZoneId, out tzdbId))
            {
                if (!source.CanonicalIdMap.ContainsKey(timeZoneId))
                    return null;
                tzdbId = timeZoneId;
            }
            var zone = source.ForId(tzdbId);
            int year = DateTime.UtcNow.Year;
            var intervals = zone.GetZoneIntervals(Instant.FromUtc(year, 1, 1, 0, 0), Instant.FromUtc(year + 1, 1, 1, 0, 0)).ToList();
            var standard = intervals.FirstOrDefault(i => i.Savings == Offset.Zero);
            return new TimeZoneValues
            {
                Standard = standard == null ? null : standard.Name,
            };
        }
    }
}
