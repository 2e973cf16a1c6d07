/*
 * Parses a completed-lap standings row for one car from Data positions 0 to 20, keyed by car
 * number. Most timing values are stored twice from the same field: as a number from
 * FromHexToNumber and as a formatted string from FromHexToTimeSpanString with true. Lap status,
 * current status and track status stay as raw text, and SetId leaves the car number unchanged.
 */
using ServiceStack.Text;

namespace Norvitro.Lorvolin.Protocols.Indycar.Multiloop
{
    public class StandingsMessage : MLPMessageBase, IMLPMessage
    {
        public int Rank { get; set; }
        public string CarNumber { get; set; }
        public string TransponderID { get; set; }
        public int LapsCompleted { get; set; }
        public int ElapsedTime { get; set; }
        public string ElapsedTimeString { get; set; }
        public int LastLapTime { get; set; }
        public string LastLapTimeString { get; set; }
        public string LapStatus { get; set; }
        public int FastestLapTime { get; set; }
        public string FastestLapTimeString { get; set; }
        public int FastestLap { get; set; }
        public int TimeBehindLeader { get; set; }
        public string TimeBehindLeaderString { get; set; }
        public int LapsBehindLeader { get; set; }
        public int TimeBehindPrec { get; set; }
        public string TimeBehindPrecString { get; set; }
        public int LapsBehindPrec { get; set; }
        public int OverallRank { get; set; }
        public int OverallBestLapTime { get; set; }
        public string OverallBestLapTimeString { get; set; }
        public string CurrentStatus { get; set; }
        public string TrackStatus { get; set; }
        public int PitStopCount { get; set; }
        public int LastPittedLap { get; set; }
        public int StartPosition { get; set; }
        public int LapsLed { get; set; }

        /// <summary>
        /// Keyed by car number, so rows for the same car share one id.
        /// </summary>
        override public string GetId()
        {
            return CarNumber;
        }

        override public void SetId(string value)
        {
            
        }

		public StandingsMessage() { }
		/// <summary>
		/// Assignments run without a try block, so a row shorter than 21 positions throws out of
		/// the constructor and the factory returns null.
		/// </summary>
		public StandingsMessage(string[] fields) : base(fields)
		{
			Rank = Utils.FromHexToNumber(Data[0]);
			CarNumber = Data[1];
			// The transponder id is stored as a converted number string, not as raw text like
			// CarNumber.
			TransponderID = Utils.FromHexToNumberString(Data[2]);
			LapsCompleted = Utils.FromHexToNumber(Data[3]);
			ElapsedTime = Utils.FromHexToNumber(Data[4]);
			ElapsedTimeString = Utils.FromHexToTimeSpanString(Data[4], true);
			LastLapTime = Utils.FromHexToNumber(Data[5]);
			LastLapTimeString =  Utils.FromHexToTimeSpanString(Data[5], true);
			LapStatus = Data[6];
			FastestLapTime = Utils.FromHexToNumber(Data[7]);
			FastestLapTimeString = Utils.FromHexToTimeSpanString(Data[7], true);
			FastestLap = Utils.FromHexToNumber(Data[8]);
			// The gaps to the leader and to the car ahead each come as a time field followed by a
			// laps field, at positions 9 and 10 and at 11 and 12.
			TimeBehindLeader = Utils.FromHexToNumber(Data[9]);
			TimeBehindLeaderString = Utils.FromHexToTimeSpanString(Data[9], true);
			LapsBehindLeader = Utils.FromHexToNumber(Data[10]);
			TimeBehindPrec = Utils.FromHexToNumber(Data[11]);
			TimeBehindPrecString = Utils.FromHexToTimeSpanString(Data[11], true);
			LapsBehindPrec = Utils.FromHexToNumber(Data[12]);
			OverallRank = Utils.FromHexToNumber(Data[13]);
			OverallBestLapTime = Utils.FromHexToNumber(Data[14]);
			CurrentStatus = Data[15];
			TrackStatus = Data[16];
			PitStopCount = Utils.FromHexToNumber(Data[17]);
			LastPittedLap = Utils.FromHexToNumber(Data[18]);
			StartPosition = Utils.FromHexToNumber(Data[19]);
			LapsLed = Utils.FromHexToNumber(Data[20]);
		}
    }
}
