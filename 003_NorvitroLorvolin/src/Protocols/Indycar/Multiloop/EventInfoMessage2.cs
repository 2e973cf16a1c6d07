/*
 * Parses an event-info record into display strings: names with newlines stripped, a track type
 * that defaults to "O", and period times and time-to-go values formatted by Utils helpers. Its
 * flagType property maps the first letter of CurrentFlag to FlagType and writes back the enum's
 * description. The constructor records UpdatedAt first and swallows any exception, so a short or
 * malformed record yields a partly filled object rather than an error. Every instance reports the
 * shared static ID "0".
 */
using ServiceStack.Text;
using System;

namespace Norvitro.Lorvolin.Protocols.Indycar.Multiloop
{
    public class EventInfoMessage2 : MLPMessageBase, IMLPMessage
    {
        /// <summary>
        /// Shared by all instances and returned by GetId, so every event-info message carries the
        /// same id.
        /// </summary>
        public static string ID = "0";
        public string EventName { get; set; }
        public string TrackName { get; set; }
        public string TrackLength { get; set; }
        public string TrackType { get; set; }
        public string GreenTime { get; set; }
        public string YellowTime { get; set; }
        public string RedTime { get; set; }
        public string CurrentFlag { get; set; }
        public string TimeRecentFlag { get; set; }
        public string OverallTimeToGo { get; set; }
        public string Group1TimeToGo { get; set; }
        public string Group2TimeToGo { get; set; }
        public DateTime UpdatedAt { get; set; }
        public FlagType flagType
        {
            get
            {
                FlagType res = FlagType.Unknown;
                // A null or empty flag is treated as "C" and reads as Cold; a letter outside the
                // switch, such as "X", leaves Unknown. For example "green" becomes "G" and maps to
                // Green.
                string state = (Utils.HasValue(CurrentFlag)) ? CurrentFlag.Substring(0, 1).ToUpper() : "C";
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
                // Stores the flag's letter, its Description, such as "k" for Checkered.
                this.CurrentFlag = Utils.GetEnumDescription(value);
            }
        }

        public EventInfoMessage2() { }
        public EventInfoMessage2(string[] fields) : base(fields)
        {
            try
            {
                UpdatedAt = DateTime.Now;
                EventName = (Utils.HasValue(Data[0])) ? Data[0].Replace(Environment.NewLine, "") : "";
                TrackName = (Utils.HasValue(Data[1])) ? Data[1].Replace(Environment.NewLine, "") : "";
                TrackLength = Data[2];
                TrackType = (Utils.HasValue(Data[3])) ? Data[3].ToUpper() : "O";
                // A literal "0" is kept as "0" instead of being formatted; any other value,
                // including empty, goes through FromHexSecToTimeSpanString. The yellow and red
                // times follow the same rule.
                GreenTime = (Utils.HasValue(Data[4]) && Data[4] == "0") ? "0" : Utils.FromHexSecToTimeSpanString(Data[4]);
                YellowTime = (Utils.HasValue(Data[5]) && Data[5] == "0") ? "0" : Utils.FromHexSecToTimeSpanString(Data[5]);
                RedTime = (Utils.HasValue(Data[6]) && Data[6] == "0") ? "0" : Utils.FromHexSecToTimeSpanString(Data[6]);
                CurrentFlag = Data[7];
                // Unlike the neighbouring times, this one uses FromHexToTimeSpanString with true
                // rather than the Sec variant.
                TimeRecentFlag = Utils.FromHexToTimeSpanString(Data[8], true);
                OverallTimeToGo = Utils.FromHexSecToTimeSpanString(Data[9]);
                Group1TimeToGo = Utils.FromHexSecToTimeSpanString(Data[10]);
                Group2TimeToGo = Utils.FromHexSecToTimeSpanString(Data[11]);
            }
            catch (Exception)
            {

            }
        }

        public static EventInfoMessage2 FromString(string csv, char sep = '¦')
        {
            // Fewer than five parts returns null, but the constructor reads Data up to index 11
            // inside its try block, so a record too short for that keeps its later properties
            // unset.
            string[] splitted = csv.Split(sep);
            if (splitted == null || splitted.Length < 5) return null;

            return new EventInfoMessage2(splitted);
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
