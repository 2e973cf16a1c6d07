/*
 * Static text helpers. GetTimeInterval turns a named range or date text into a start and end pair,
 * returned as strings. RemoveURL deletes URL-like words from text. HasArabicCharacters tests text
 * against a set of Unicode ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Norvitro.DataPlatform.API.Types
{
    public class Utils
    {
        /// <summary>
        /// Named ranges are measured from UTC midnight of the current day D. "today" gives D to
        /// D+1, "yesterday" gives D-1 to D, "lastweek" gives D-7 to D, and "nextweek" gives D to
        /// D+7. Names match case-insensitively.
        /// </summary>
        public static KeyValuePair<string, string> GetTimeInterval(string sRange)
        {
            // Null becomes empty, which falls through to the parse branch, where
            // DateTime.Parse("") throws FormatException.
            if (sRange == null) { sRange = ""; }
            var today = DateTime.UtcNow;
            var start = today;
            var end = today;
            if (sRange.ToLower() == "today")
            {
                start = today.Date;
                end = start.AddDays(1);
            }
            else if (sRange.ToLower() == "lastweek")
            {
                start = (today.Date).AddDays(-7);
                end = today.Date;
            }
            else if (sRange.ToLower() == "yesterday")
            {
                start = (today.Date).AddDays(-1);
                end = today.Date;
            }
            else if (sRange.ToLower() == "tomorrow")
            {
                start = (today.Date).AddDays(1);
                end = start.AddDays(1);
            }
            else if (sRange.ToLower() == "aftertomorrow")
            {
                start = (today.Date).AddDays(2);
                end = start.AddDays(1);
            }
            else if (sRange.ToLower() == "nextweek")
            {
                start = today.Date;
                end = start.AddDays(7);
            }
            else
            {
                // Other text is split on '|'. One part is parsed as the start, and the end is one
                // day later. Two parts are parsed as start and end. Three or more parts leave both
                // at the current UTC time.
                string[] ranges = sRange.Split("|".ToCharArray());
                if (ranges.Count() == 1)
                {
                    start = DateTime.Parse(sRange);
                    end = start.AddDays(1);
                }
                else if (ranges.Count() == 2)
                {
                    start = DateTime.Parse(ranges[0]);
                    end = DateTime.Parse(ranges[1]);
                }
                else { }
            }
            // ToString with no format uses the current thread culture, so the text of both values
            // depends on it.
            return new KeyValuePair<string, string>(start.ToString(), end.ToString());
        }

        public static string RemoveURL(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            string ret = text;
            List<string> badStrings = new List<string> { "http://", "https://", "www." };
            foreach (string bs in badStrings)
            {
                bool keepGoing = true;
                while (keepGoing)
                {
                    int start = ret.IndexOf(bs);
                    if (start == -1)
                    {
                        keepGoing = false;
                    }
                    else
                    {
                        // search for next space 
                        int end = ret.IndexOf(' ', start);
                        // Setting end to the last index makes the removal run through the final
                        // character.
                        if (end == -1) end = ret.Length - 1;
                        ret = ret.Remove(start, end - start + 1);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns true when at least one character falls in the pattern's ranges; a null text
        /// makes IsMatch throw ArgumentNullException.
        /// </summary>
        public static bool HasArabicCharacters(string text)
        {
            var regex = new Regex(@"[\u0600-\u06FF]|[\u0750-\u077F]|[\uFB50-ﰿ]|[\uFE70-ﻼ]");
            return regex.IsMatch(text);

        }

    }
}
