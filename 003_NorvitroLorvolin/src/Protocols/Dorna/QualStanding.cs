/*
 * Parses a qualifying standings message (type '07') into one QualStanding per CR-separated record,
 * reading each by fixed columns.
 */
using System;
using System.Collections.Generic;

namespace Norvitro.Lorvolin.Protocols.Dorna
{
    // SAMPLE DATA
    // '071523 25.82818K 25.27170M 25.265'
    public class QualStanding : DornaMessageBase
    {

        public string Id { get { return this.MessageType + ":" + this.BikeNumber; } }
        public int Position { get; set; }
        public string LapTime { get; set; }
        public char UpdateMark { get; set; }
        public string DriverName { get; set; }

        public QualStanding()
        {
            MessageType = "07";
        }

        /// <summary>
        /// Create a QualStanding class from data. The data must be Multiline delimited and data zero based
        /// </summary>
        /// <param name="data"></param>
        public static QualStanding Parse(string data)
        {

            // Columns are position 0-1, bike 2-3, lap time 4-11, update mark at 12, and the name
            // from 13 with a space after each dot. There is no exception handling, so a record
            // under 13 characters throws out of FromDorna.
            return new QualStanding()
                {
                    Position = Utils.ToInt(data, 0, 2)
                    , BikeNumber = data.Substring(2, 2).Trim()
                    , LapTime = DornaMessageBase.CleanLapTime(data.Substring(4, 8))
                    , UpdateMark = data.Substring(12, 1)[0]
                    , DriverName = data.Substring(13).Trim().Replace(".", ". ")
                };
        }

        public static List<QualStanding> FromDorna(DornaMessageBase dorna)
        {

            if (!Utils.HasValue(dorna.Data)) return null;
            // Skips four characters, not two: the type plus two that this parser never reads.
            String[] fields = Utils.Split(dorna.Data.Substring(4), DornaMessageBase.CR);
            List<QualStanding> ret = new List<QualStanding>(fields.Length);

            foreach (String field in fields)
                ret.Add(QualStanding.Parse(field));
            return ret;
        }

    }

}
