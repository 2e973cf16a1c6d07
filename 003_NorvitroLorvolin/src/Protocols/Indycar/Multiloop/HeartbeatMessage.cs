/*
 * Parses a heartbeat record into track status, clock, race time and laps to go, using Utils hex
 * helpers for the clock, race time and lap count. flag is an alias for trackStatus, and flagType
 * maps its first letter to FlagType the same way EventInfoMessage2 does, with empty meaning Cold.
 * Every instance reports the shared static ID "0".
 */
using ServiceStack.Text;
using System;

namespace Norvitro.Lorvolin.Protocols.Indycar.Multiloop
{
    public class HeartbeatMessage : MLPMessageBase, IMLPMessage
    {
        public static string ID = "0";
        public string trackStatus { get; set; }
        public string clock { get; set; }
        public string raceTime { get; set; }
        public string lapsToGo { get; set; }
        public string timeToGo { get; set; }
        /// <summary>
        /// Both names read and write the same backing value, so setting flagType also changes
        /// trackStatus.
        /// </summary>
        public string flag { get { return trackStatus; } set { trackStatus = value; } }
        public DateTime updatedAt { get; set; }
        public FlagType flagType
        {
            get
            {
                FlagType res = FlagType.Unknown;
                string state = (Utils.HasValue(flag)) ? flag.Substring(0, 1).ToUpper() : "C";
                switch (state)
                {
                    case "G":
                        res = FlagType.Green;
                        break;
                    case "Y":
                        res = FlagType.Yellow;
                        break;
                    case "R":
                        res = FlagType.Red;
                        break;
                    case "W":
                        res = FlagType.White;
                        break;
                    case "K":
                        res = FlagType.Checkered;
                        break;
                    case "U":
                        res = FlagType.Unflagged;
                        break;
                    case "C":
                        res = FlagType.Cold;
                        break;
                }
                return res;
            }
            set
            {
                this.flag = Utils.GetEnumDescription(value);
            }
        }

        public HeartbeatMessage() { }
        /// <summary>
        /// Any exception inside the try is swallowed, so a short record keeps updatedAt and
        /// whatever was assigned before the failure.
        /// </summary>
        public HeartbeatMessage(string[] fields) : base(fields)
        {
            try
            {
                updatedAt = DateTime.Now;
                trackStatus = Data[0];
                // A null or empty clock field gives an empty string; otherwise newlines are
                // removed before the value is converted.
                clock = (Utils.HasValue(Data[1])) ? Utils.FromHexToDateTimeString(Data[1].Replace(Environment.NewLine, "")) : "";
                raceTime = Utils.FromHexToTimeSpanString(Data[2], true);
                lapsToGo = Utils.FromHexToNumberString(Data[3]);
                // The raw field "FFFF" overrides the converted count with "9999".
                if (Data[3] == "FFFF")
                {
                    lapsToGo = "9999";
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Returns null when the split gives fewer than five parts; otherwise the constructor's own
        /// try block absorbs a record that is still too short.
        /// </summary>
        public static HeartbeatMessage FromString(string csv, char sep = '¦')
        {
            string[] splitted = csv.Split(sep);
            if (splitted == null || splitted.Length < 5) return null;

            return new HeartbeatMessage(splitted);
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
