/*
 * Parses a fastest-lap message (type '08') into one FastestLap per CR-separated record, reading
 * each by fixed columns. Records that fail to parse are dropped.
 */
using System;
using System.Collections.Generic;

namespace Norvitro.Lorvolin.Protocols.Dorna
{

    public class FastestLap : DornaMessageBase
    {

        /// <summary>
        /// Hides the base Id and joins the message type and bike number, giving for example
        /// '08:12'.
        /// </summary>
        public string Id { get { return this.MessageType + ":" + this.BikeNumber; } }
        public int Lap { get; set; }
        public string LapTime { get; set; }
        public string LapSpeedKMPH { get; set; }
        public string DriverName { get; set; }


        public FastestLap()
        {
            MessageType = "08";
        }

        /// <summary>
        /// Create a FastestLap class from data. The data must be Multiline delimited and data zero based
        /// </summary>
        /// <param name="data">'08166K 112    63.634 163.852DRIVER NAME'02</param>
        public static FastestLap Parse(string data)
        {

            // Columns are bike 0-1, lap 2-3, lap time 4-10 (the seven-character CleanLapTime
            // layout), speed 11-16 with a point inserted after three digits ('163852' becomes
            // '163.852'), and the name from 17 with a space after each dot. Any exception yields a
            // blank FastestLap with Lap 0.
            try
            {
                return new FastestLap()
                {
                    BikeNumber = data.Substring(0, 2).Trim(),
                    Lap = Utils.ToInt(data, 2, 2),
                    LapTime = DornaMessageBase.CleanLapTime(data.Substring(4, 7)),
                    LapSpeedKMPH = data.Substring(11, 6).Insert(3, "."),
                    DriverName = data.Substring(17).Trim().Replace(".", ". ")
                };
            }
            catch (Exception) { 
                // no op
            }

            return new FastestLap();
        }

        public static List<FastestLap> FromDorna(DornaMessageBase dorna)
        {

            // Returns null rather than an empty list when Data has no value.
            if (!Utils.HasValue(dorna.Data)) return null;
            String[] fields = Utils.Split(dorna.Data.Substring(2), DornaMessageBase.CR);
            List<FastestLap> ret = new List<FastestLap>(fields.Length);

            foreach (String field in fields)
            {
                FastestLap item = FastestLap.Parse(field);
                // Blank results from failed parses have Lap 0, so this drops them along with any
                // genuine lap-0 record. Parse never returns null.
                if (item != null && item.Lap != 0)
                    ret.Add(item);
            }
            return ret;
        }

    }

}
