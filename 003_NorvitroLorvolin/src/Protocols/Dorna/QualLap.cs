/*
 * Parses a qualifying-lap message (type '17') into one QualLap per CR-separated record, reading
 * each by fixed columns with no exception handling.
 */
using System;
using System.Collections.Generic;


namespace Norvitro.Lorvolin.Protocols.Dorna
{
 
    // SAMPLE DATA
    // 0925 27.990? 
    // '0927K 24.436?'
    public class QualLap : DornaMessageBase
    {

        public string Id { get { return this.MessageType + ":" + this.BikeNumber; } }
        public string LapTime { get; set; }
        public char UpdateMark { get; set; }
        public string Unknown { get; set; }
        public string DriverName { get; set; }

        public QualLap()
        {
            MessageType = "17";
        }

        /// <summary>
        /// Create a QualLap class from data. The data must be Multiline delimited and data zero based
        /// </summary>
        /// <param name="data"></param>
        public static QualLap Parse(string data)
        {
            // Columns are bike 0-1, lap time 2-9 (eight-character layout), update mark at 12,
            // seven raw characters at 13-19, and the name from 20 with its dots kept; columns
            // 10-11 are skipped. Records shorter than 20 characters throw, and the exception
            // propagates out of FromDorna.
            return new QualLap()
                {
                    BikeNumber = data.Substring(0, 2).Trim()
                    , LapTime = DornaMessageBase.CleanLapTime(data.Substring(2, 8))
                    , UpdateMark = data.Substring(12, 1)[0]
                    , Unknown = data.Substring(13, 7)
                    , DriverName = data.Substring(20).Trim()
                };
        }

        public static List<QualLap> FromDorna(DornaMessageBase dorna)
        {

            // Returns null rather than an empty list when Data has no value; the first two
            // characters are the type.
            if (!Utils.HasValue(dorna.Data)) return null;
            String[] fields = Utils.Split(dorna.Data.Substring(2), DornaMessageBase.CR);
            List<QualLap> ret = new List<QualLap>(fields.Length);

            foreach (String field in fields)
                ret.Add(QualLap.Parse(field));
            return ret;
        }
    }
}
