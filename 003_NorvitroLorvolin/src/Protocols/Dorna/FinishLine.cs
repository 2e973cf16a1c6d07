/*
 * Parses a finish-line message (type '29') into one FinishLine per CR-separated record, reading
 * each by fixed columns, and decides lead-lap status from the sign of the gap.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Norvitro.Lorvolin.Protocols.Dorna
{


    // SAMPLE DATA
    // '29094L -1 23.523  197.667104 03DRIVER NAME'
    public class FinishLine : DornaMessageBase
    {

        public string Id { get { return this.MessageType + ":" + this.BikeNumber; } }
        public int Lap { get; set; }
        public string TimeBehindLeader { get; set; }
        public string LapTime { get; set; }
        public string TT { get; set; }
        public int Position { get; set; }
        public string DriverName { get; set; }

        public FinishLine() {
            MessageType = "29";
        }

        /// <summary>
        /// Create a FinishLine class from data. The data must be Multiline delimited and data zero based
        /// </summary>
        /// <param name="data"></param>
        public static FinishLine Parse(string data)
        {

            // Columns are bike 0-1, lap 2-3, gap to leader 4-11 and lap time 12-19 (both in the
            // eight-character CleanLapTime layout), TT 20-21, position 22-23 and the name from 24.
            // Any exception yields a blank FinishLine with type '29'.
            try
            {
                return new FinishLine()
                {
                    BikeNumber = data.Substring(0, 2).Trim()
                    , Lap = Utils.ToInt(data, 2, 2)
                    , TimeBehindLeader = DornaMessageBase.CleanLapTime(data.Substring(4, 8))
                    , LapTime = DornaMessageBase.CleanLapTime(data.Substring(12, 8))

                    // It seems there is not TT for FINISHES
                    , TT = data.Substring(20, 2)
                    , Position = Utils.ToInt(data.Substring(22, 2))
                    , DriverName = data.Substring(24).Trim().Replace(".", ". ")
                };
            }
            catch (Exception) { 
                // no op
            }

            return new FinishLine();
        }

        public static List<FinishLine> FromDorna(DornaMessageBase dorna)
        {

            // Returns null rather than an empty list when Data has no value.
            if(!Utils.HasValue(dorna.Data))return null;
            String[] fields = Utils.Split(dorna.Data.Substring(2), DornaMessageBase.CR);
            List<FinishLine> ret = new List<FinishLine>(fields.Length);

            foreach (String field in fields)
                ret.Add(FinishLine.Parse(field));
            return ret;
        }

        /// <summary>
        /// This counts as a lead lap only when the cleaned gap begins with '+', so '---' and '-1
        /// LAP' do not. That is stricter than RaceStanding.IsLeadLap.
        /// </summary>
        public bool IsLeadLap() { return Utils.HasValue(TimeBehindLeader) && TimeBehindLeader[0] == '+'; }

    }
}
