/*
 * Parses a race summary: track status, lap number, the green, yellow and red totals both as
 * numbers and as formatted time strings from the same field, lap and caution counts, the leader
 * and the average speed. Every instance reports the shared static ID "0".
 */
using ServiceStack.Text;

namespace Norvitro.Lorvolin.Protocols.Indycar.Multiloop
{
    public class RaceSummaryMessage : MLPMessageBase, IMLPMessage
    {
        public static string ID = "0";
        public string TrackStatus { get; set; }
        public int LapNumber { get; set; }
        public int GreenTime { get; set; }
        public string GreenTimeString { get; set; }
        public int GreenLaps { get; set; }
        public int YellowTime { get; set; }
        public string YellowTimeString { get; set; }
        public int YellowLaps { get; set; }
        public int RedTime { get; set; }
        public string RedTimeString { get; set; }
        public int NumberOfYellows { get; set; }
        public string CurrentLeader { get; set; }
        public int NumberOfLeadChanges { get; set; }
        public string AverageRaceSpeed { get; set; }

        public RaceSummaryMessage() { }
        /// <summary>
        /// With no try block, a record shorter than 11 Data positions throws here, and
        /// IndycarMessageFactory.Parse turns that into null.
        /// </summary>
        public RaceSummaryMessage(string[] fields) : base(fields)
        {
            TrackStatus = Data[0];
            LapNumber = Utils.FromHexToNumber(Data[1]);
            // GreenTime and GreenTimeString come from the same field, one through FromHexToNumber
            // and one through FromHexToTimeSpanString; yellow and red repeat this pairing.
            GreenTime = Utils.FromHexToNumber(Data[2]);
            GreenTimeString = Utils.FromHexToTimeSpanString(Data[2], true);
            GreenLaps = Utils.FromHexToNumber(Data[3]);
            YellowTime = Utils.FromHexToNumber(Data[4]);
            YellowTimeString = Utils.FromHexToTimeSpanString(Data[4], true);
            YellowLaps = Utils.FromHexToNumber(Data[5]);
            RedTime = Utils.FromHexToNumber(Data[6]);
            RedTimeString = Utils.FromHexToTimeSpanString(Data[6], true);
            NumberOfYellows = Utils.FromHexToNumber(Data[7]);
            CurrentLeader = Data[8];
            NumberOfLeadChanges = Utils.FromHexToNumber(Data[9]);
            AverageRaceSpeed = Data[10];
            
        }

        override public string GetId()
        {
            return ID;
        }

        override public void SetId(string value)
        {
            
        }
    }
}
