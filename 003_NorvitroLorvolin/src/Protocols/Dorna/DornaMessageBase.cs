/*
 * Base for parsed Dorna timing messages. The constructor strips framing control characters and
 * takes the two-character message type, and CleanLapTime turns fixed-width time columns into
 * display strings. Derived classes split Data on CR after the type prefix and parse each record by
 * column, calling CleanLapTime for the time fields.
 */
using System;

using ServiceStack;

namespace Norvitro.Lorvolin.Protocols.Dorna
{
    public class DornaMessageBase
    {

        public const String CR = "\r";

        /// <summary>
        /// Built from the local clock on every read, to ten-thousandths of a second, so two reads
        /// can differ. Derived classes declare their own Id, which hides this one when accessed
        /// through the derived type.
        /// </summary>
        public string Id
        {
            get
            {
                return DateTime.Now.ToString("yyyyMMdd:HHmmssffff");
            }
        }

        public string MessageType { get; set; }
        public string Data { get; set; }
        public string BikeNumber { get; set; }

        public DornaMessageBase() { }

        /// <summary>
        /// When data has no value, Data and MessageType stay null; if fewer than two characters
        /// remain after stripping, Substring throws.
        /// </summary>
        public DornaMessageBase(string data)
        {

            if (Utils.HasValue(data))
            {
                // Sometimes the messages are badly started/ended with STX/ETX
                Data = data.TrimStart(new char[] { (char)2 }).TrimEnd(new char[] { (char)3, (char)4 }).Trim();
                MessageType = Data.Substring(0, 2);
            }
        }

        public static String CleanLapTime(String laptime)
        {

            // NUMERIC + : CHARACTERS
            // '12125 13.436 DCAP'
            // 0       10    16
            // Column 11 is blank

            string ret = laptime.Trim();
            if (Utils.HasValue(ret))
            {
                // lap time behind: -[hh:][hh:][hh:]hh:mmm LAP
                if (ret[0] == '-')
                {
                    // Values that are behind by laps lose their spaces, so ' -1 ' becomes '-1
                    // LAP', while '-0000' shows as '---'.
                    ret = ret.Replace(" ", "").Trim();
                    if (ret == "-0000")
                        ret = "---";
                    else
                        ret += " LAP";
                }
                else
                {
                    // A lone '+' shows as '---'. Other values are read by column from the
                    // untrimmed string: seconds are the two characters five from the end and
                    // milliseconds are the last three, so input shorter than five characters makes
                    // Substring throw.
                    if (laptime.Trim() == "+")
                    {
                        ret = "---";
                    }
                    else
                    {
                        //0:0:0:0:0:0.000
                        string secMillis = laptime.Substring(laptime.Length - 5, 2).Replace(" ", "");
                        string millis = laptime.Substring(laptime.Length - 3).Replace(" ", "").PadRight(3, '0');

                        // Eight characters are laid out as H MM SS mmm; for example '  123436'
                        // prints '1:23.436' and '10520436' prints '1:05:20.436'.
                        if (laptime.Length == 8 && ret[0] != '+')
                        {
                            // s.mmm
                            string hrs = laptime.Substring(0, 1).Replace(" ", "");
                            string mins = laptime.Substring(1, 2).Replace(" ", "");

                            if (hrs.IsNullOrEmpty() && mins.IsNullOrEmpty())
                            {
                                // lucky punt on there being no minutes
                                ret = "{0}.{1}".Fmt(secMillis, millis);
                            }
                            else if (hrs.IsNullOrEmpty())
                            {
                                ret = "{0}:{1}.{2}".Fmt(mins, secMillis.PadLeft(2, '0'), millis);
                            }
                            else
                            {
                                ret = "{3}:{0}:{1}.{2}".Fmt(mins.PadLeft(2, '0'), secMillis.PadLeft(2, '0'), millis, hrs);
                            }
                        }
                        else if (laptime.Length == 8 && ret[0] == '+')
                        {

                            // A leading '+' takes the place of hours; for example '+ 123436' gives
                            // '+1:23.436' and '+  23436' gives '+23.436'.
                            string mins = laptime.Substring(1, 2).Replace(" ", "");

                            if (mins.IsNullOrEmpty())
                                ret = "+{0}.{1}".Fmt(secMillis, millis);
                            else
                                ret = "+{0}:{1}.{2}".Fmt(mins, secMillis.PadLeft(2, '0'), millis);

                        }
                        else if (laptime.Length == 7)
                        {
                            // mm.mmm
                            string mins = laptime.Substring(0, 2).Replace(" ", "");
                            // Seven characters are laid out as MM SS mmm; for example ' 123436'
                            // prints '1:23.436' and '  23436' prints '23.436'.
                            if (mins.IsNullOrEmpty())
                            {
                                ret = "{0}.{1}".Fmt(secMillis, millis);
                            }
                            else
                            {
                                ret = "{0}:{1}.{2}".Fmt(mins, secMillis.PadLeft(2, '0'), millis);
                                if (laptime[0] == '+')
                                    ret = "+" + ret;
                            }
                        }
                        else
                        {
                            // Any other length is returned as received, untrimmed.
                            ret = laptime ?? "";
                        }
                    }
                }
            }
            // Input that Utils.HasValue rejects comes back as '---'.
            return (Utils.HasValue(ret) ? ret : "---");
        }

    }
}
