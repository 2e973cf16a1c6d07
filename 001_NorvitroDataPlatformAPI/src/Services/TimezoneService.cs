/*
 * Answers time-zone questions over HTTP. It lists system time zones, converts the current UTC time
 * to a named zone, finds the Windows zone name for a coordinate through a SQL Server geography
 * table, and looks up zone details and abbreviations. Unknown zones or failed lookups produce an
 * empty string or null rather than an error, except that a missing coordinate throws. The static
 * helpers resolve the service from the host container and call the same handlers, so other code
 * can use them outside a request once the host is running.
 */
using System;
using System.Collections.Generic;
using ServiceStack;
using Norvitro.DataPlatform.API.Types;
using System.Collections.ObjectModel;
using ServiceStack.Logging;
using TimeZoneNames;
using ServiceStack.OrmLite;


namespace Norvitro.DataPlatform.API.Services
{
    /// <summary>
    /// Microsoft Timezone information for the given coordinate
    /// </summary>
    [Route("/api/timezone")]
    public class TimezoneCoordinateRequest
    {

        /// <summary>
        /// The coordinate handler requires both values, and a null raises ArgumentNullException.
        /// </summary>
        public float? Latitude { get; set; }
        public float? Longitude { get; set; }

    }

    /// <summary>
    /// Microsoft Timezone information
    /// </summary>
    [Route("/api/timezone/{TimezoneName}/microsoft/")]
    public class TimezoneInfoRequest
    {
        /// <summary>
        /// Gets or sets the name of the timezone.
        /// </summary>
        public string TimezoneName { get; set; }
    }

    /// <summary>
    /// get timezone abreviation for id
    /// </summary>
    [Route("/api/timezone/{TimezoneName}/abbreviation/")]
    public class TimezoneAbreviationRequest
    {
        /// <summary>
        /// Gets or sets the name of the timezone.
        /// </summary>
        public string TimezoneName { get; set; }
    }

    /// <summary>
    /// List of all system timezones.
    /// </summary>
    /// <example>
    /// api/timezones
    /// </example>
    [Route("/api/timezones")]
    public class TimezoneRequest : IReturn<IList<Tuple<string, string>>>
    {

    }

    /// <summary>
    /// Return local time in timezone for presented UTC time.
    /// </summary>
    /// <example>
    /// api/timezones/koc
    /// </example>
    [Route("/api/timezones/{timezone}")]
    public class TimezoneTimeRequest : IReturn<DateTime>
    {

        /// <summary>
        /// The timezone.
        /// </summary>
        public string timezone { get; set; }

    }

    /// <summary>
    /// Timezone helper
    /// </summary>
    /// <seealso cref="Norvitro.DataPlatform.API.Services.TorrozaService" />
    public class TimezoneService : TorrozaService
    {
        /// <summary>
        /// No parameter, gets list of all timezones.
        /// </summary>
        /// <param name="request">The request.</param>
        public IList<Tuple<string, string>> Any(TimezoneRequest request)
        {
            // The capacity only pre-sizes the list; the count follows the machine's zone list.
            var result = new List<Tuple<string, string>>(200);

            ReadOnlyCollection<TimeZoneInfo> list = TimeZoneInfo.GetSystemTimeZones();
            foreach (var tz in list)
            {
                // Each pair holds the zone id, usable with FindSystemTimeZoneById, and its display
                // name.
                result.Add(new Tuple<string, string>(tz.Id, tz.DisplayName));
            }

            return result;
        }

        /// <summary>
        /// Returns the specified timezone time converted from UTC (Earth) time.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        public DateTimeOffset Any(TimezoneTimeRequest request)
        {
            // The request carries no time, so the answer is always for the current moment.
            DateTime utcNow = DateTime.UtcNow;

            return utcNow.ConvertUtcTimeToTimeZone(request.timezone);
        }
        

        /// <summary>
        /// Returns the Microsoft Windows equivalent timezone name from the latitude / longitude given.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">
        /// Latitude
        /// or
        /// Longitude
        /// </exception>
        public string Any(TimezoneCoordinateRequest request)
        {
            if (!request.Latitude.HasValue)
                throw new ArgumentNullException("Latitude");
            if (!request.Longitude.HasValue)
                throw new ArgumentNullException("Longitude");

            try
            {
                // Well-known text puts longitude before latitude, so latitude 48.5 and longitude
                // 2.25 become 'POINT(2.25 48.5)' in SRID 4326. STIntersects equals 1 for each
                // stored shape that contains or touches the point.
                var q = "SELECT TimezoneNameMicrosoft FROM TimezoneGeography where GeographicData.STIntersects(geography::STPointFromText('POINT(' + CAST(@longitude AS VARCHAR(20)) + ' ' + CAST(@latitude AS VARCHAR(20)) + ')', 4326))=1";

                // The values are bound as parameters and turned into text inside SQL. Single takes
                // the first matching row and gives null when none matches.
                var timezone = Db.Single<TimezoneGeography>(q, new { latitude = request.Latitude, longitude = request.Longitude });
                if (timezone != null)
                    return timezone.TimezoneNameMicrosoft;

                // A point outside every stored shape returns an empty string.
                return string.Empty;

            } catch (Exception ex)
            {
                // Database failures are logged and reported as an empty string, the same answer as
                // no match.
                LogManager.GetLogger(GetType()).Error(ex.Message, ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Get timezone info for this name
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        public TimeZoneInfo Any(TimezoneInfoRequest request)
        {
            TimeZoneInfo tz = null;

            try
            {
                // An unknown id throws; it is logged as a warning and null is returned.
                tz = TimeZoneInfo.FindSystemTimeZoneById(request.TimezoneName);
            } catch (Exception ex)
            {
                LogManager.GetLogger(GetType()).Warn("Timezone with id={0} not found.".Fmt(request.TimezoneName), ex);
            }

            return tz;

        }

        /// <summary>
        /// Gets the timezone abreviation in laymans terms.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        public string Any(TimezoneAbreviationRequest request)
        {
            string tz = string.Empty;
            // Abbreviations are requested for US English.
            TimeZoneValues names = TimeZoneNames.TimeZoneNames.GetAbbreviationsForTimeZone(request.TimezoneName, "en-US");
            if (names!=null)
            {
                // Prefers the generic abbreviation and falls back to the standard one; if names is
                // null, the result stays empty.
                if (names.Generic.IsNullOrEmpty())
                    tz = names.Standard;
                else
                    tz = names.Generic;

            }
            return tz;
        }

        
        public static string GetTimezoneNameFromCoordinate(float latitude, float longitude)
        {
            // Resolves a service instance from the IoC container of the running host and calls the
            // handler directly, bypassing routing and request filters.
            return
                ServiceStack.ServiceStackHost.Instance.Container.Resolve<TimezoneService>()
                .Any(new TimezoneCoordinateRequest()
                {
                    Latitude = latitude,
                    Longitude = longitude
                });
        }

        public static TimeZoneInfo GetTimezoneInfoFromName(string name)
        {
            return ServiceStack.ServiceStackHost.Instance.Container.Resolve<TimezoneService>()
                .Any(new TimezoneInfoRequest()
                {
                    TimezoneName = name
                });

        }

        public static string GetTimezoneAbbreFromName(string name)
        {
            return ServiceStack.ServiceStackHost.Instance.Container.Resolve<TimezoneService>()
                .Any(new TimezoneAbreviationRequest()
                {
                    TimezoneName = name
                });
        }

    }
}
