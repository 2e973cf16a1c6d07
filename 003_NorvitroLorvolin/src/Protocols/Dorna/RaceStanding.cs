/*
 * Parses a race standings message (type '09'). Characters 2-3 give the leader's lap figure, each
 * CR-separated record gives position, bike, gap and name, and FromDorna derives each entry's laps
 * from the leader's figure and the gap.
 */
using System;
using System.Collections.Generic;

namespace Norvitro.Lorvolin.Protocols.Dorna
{
    // SAMPLE DATA
    // '09150518K-1.380     DRIVER NAME012517M-1.659     DRIVER NAME0......'
    public class RaceStanding : DornaMessageBase
    {

        public string Id { get { return this.MessageType + ":" + this.BikeNumber; } }
        public int Laps { get; set; }
        public int Position { get; set; }
        public string TimeBehindLeader { get; set; }
        public string DriverName { get; set; }

        public RaceStanding()
        {
            MessageType = "09";
        }

        /// <summary>
        /// Create a RaceStanding class from data. The data must be Multiline delimited and data zero based
        /// </summary>
        /// <param name="data"></param>
        public static RaceStanding Parse(string data)
        {

            try
            {
                // Columns are position 0-1, bike 2-3, gap 4-11 (eight-character CleanLapTime
                // layout), and the name from 12 with a space after each dot. Any exception yields
                // a blank RaceStanding.
                return new RaceStanding()
                {
                    Position = Utils.ToInt(data, 0, 2)
                    , BikeNumber = data.Substring(2, 2).Trim()
                    , TimeBehindLeader = DornaMessageBase.CleanLapTime(data.Substring(4, 8))
                    , DriverName = data.Substring(12).Trim().Replace(".", ". ")
                };
            }
            catch (Exception) {
                // no op
            }

            return new RaceStanding();
        }

        public static List<RaceStanding> FromDorna(DornaMessageBase dorna)
        {

            if (!Utils.HasValue(dorna.Data)) return null;
            // Reads two characters at index 2 of the full Data, just after the type; records start
            // at index 4.
            int leaderLaps = Utils.ToInt(dorna.Data, 2, 2);
            String[] fields = Utils.Split(dorna.Data.Substring(4), DornaMessageBase.CR);
            List<RaceStanding> ret = new List<RaceStanding>(fields.Length);

            foreach (String field in fields)
            {
                RaceStanding item = RaceStanding.Parse(field);

                if (item.TimeBehindLeader == "+")
                    item.TimeBehindLeader = "---";

                // ignore lead lap time behind
                if (item.IsLeadLap())
                    item.Laps = leaderLaps;
                else
                {
                    // The gap is added only when the whole string parses as an int. A cleaned
                    // value such as '-1 LAP' or '---' does not parse, so Laps falls back to the
                    // leader's figure.
                    int timeBehind = 0;
                    item.Laps = leaderLaps + (Utils.HasValue(item.TimeBehindLeader) && int.TryParse(item.TimeBehindLeader, out timeBehind) ? timeBehind : 0);
                }
                ret.Add(item);
            }

            // ensure first-and-foremost leader is leading
            if (ret.Count > 1)
                ret[0].TimeBehindLeader = "---";

            // Once laps are set, the first entry's gap is forced to '---' if there are two or more
            // entries; a lone entry keeps its own gap.
            return ret;
        }

        /// <summary>
        /// Any cleaned gap not starting with '-' counts as a lead lap, so '1:23.436' does while
        /// '---' and '-1 LAP' do not.
        /// </summary>
        public bool IsLeadLap() { return Utils.HasValue(TimeBehindLeader) && TimeBehindLeader[0] != '-'; }

    }
}
