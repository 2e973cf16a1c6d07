/*
 * Parses a per-car result row of 44 Data positions into formatted strings and numbers. It also
 * computes raw lap and qualifying values as doubles divided by 10000, a qualifying average, a
 * short display name and a URL path. The car number is the identity for both ID and GetId. The
 * constructor sets speed placeholders first and then assigns fields in order inside a try block,
 * so a short row leaves the later properties at their defaults instead of throwing.
 * QualifyingResultMessage builds on this constructor and adds positions 44 to 47.
 */
using ServiceStack.Text;
using System;
using System.Linq;

namespace Norvitro.Lorvolin.Protocols.Indycar.Multiloop
{
    public class RaceResultMessage : MLPMessageBase, IMLPMessage
    {
        /// <summary>
        /// Same value GetId returns; it has no setter, so it changes only through CarNumber.
        /// </summary>
        public string ID { get { return this.CarNumber; } }
        public string ResultID { get; set; }//RESULT ID
        public string Deleted { get; set; }//DELETED
        public string Marker { get; set; }//MARKER
        public int Rank { get; set; }//POS
        public int OverallRank { get; set; }//OVRLPOS
        public int StartPosition { get; set; }//START
        public string BestLapTime { get; set; }//BL
        public int BestLap { get; set; }//BLY
        public string LastLapTime { get; set; }//LL
        public int Laps { get; set; }//LAP
        public string TotalTime { get; set; }//TOTALTIME
        public string LastWarmUpQualTime { get; set; }//LWU
        public string Lap1Qual { get; set; }//QL1
        public string Lap2Qual { get; set; }//QL2
        public string Lap3Qual { get; set; }//QL3
        public string Lap4Qual { get; set; }//QL4
        public string TotalQual { get; set; }//QT
        public int CarStatus { get; set; }//EC
        public string Diff { get; set; }//DIFF
        public string Gap { get; set; }//GAP
        public string OnTrack { get; set; }//ON
        public int PitStops { get; set; }//PIT
        public int LastPitLap { get; set; }//LPL
        public int SincePitLaps { get; set; }//OXS
        public string FlagStatus { get; set; }//FS
        public string CarNumber { get; set; }//NO
        public string FirstName { get; set; }//FIRSTNAME
        public string LastName { get; set; }//LASTNAME   
        public string Class { get; set; }//CLASS o CL
        public string Equipment { get; set; }//EQ
        public string License { get; set; }//LICENSE
        public string Team { get; set; }//TEAM
        public int TotalEntrantPoints { get; set; }//RESPOINTS
        public int TotalDriverPoints { get; set; }//DRVPOINTS
        public string Comment { get; set; }//COMMENT
        public int TotalChassisPoints { get; set; }//CHASSPOINTS
        public int TotalEnginePoints { get; set; }//ENGPOINTS
        public string OffTrack { get; set; }//OFF
        public int NonTowRank { get; set; }//NTR
        public int NonTowLap { get; set; }//NTL
        public string NonTowTime { get; set; }//NTT
        
        public int OnTrackPasses { get; set; }//OTP
        public int OvertakeRemaining { get; set; }//OXR
        public int TireType { get; set; }//TIREGRADE
        
        /// <summary>
        /// The Raw values are the numeric forms of the time fields divided by 10000, kept alongside
        /// the formatted strings for arithmetic.
        /// </summary>
        public double RawBL { get; set; }
        public double RawLL { get; set; }
        public double RawQL1 { get; set; }
        public double RawQL2 { get; set; }
        public double RawQL3 { get; set; }
        public double RawQL4 { get; set; }
        public double RawTotal { get; set; }
        public double RawAvg { get; set; }
        public double RawQualCount { get; set; }
        public string AvgSpeedQual { get; set; }
        public string BestLapSpeed { get; set; }
        public string LastLapSpeed { get; set; }
        public string UrlChip { get; set; }
        /// <summary>
        /// DisplayNameShort never returns null, because every branch yields a last name, a fixed
        /// string, a split part or a formatted string, so this upper-casing never meets a null.
        /// </summary>
        public string DisplayNameShortUC { get { return DisplayNameShort.ToUpper(); } }
        /// <summary>
        /// When both names are present the last name wins. Otherwise a first name holding the whole
        /// name is split: two words give the second, three words with "pablo" in the middle give
        /// the third, and anything else gives the text after the first space, so "One Two Three"
        /// becomes "Two Three". If neither path applies, the two names are joined and trimmed.
        /// </summary>
        public string DisplayNameShort
        {
            get
            {
                if (!string.IsNullOrEmpty(FirstName) && !string.IsNullOrEmpty(LastName))
                {
                    // One exact first and last name pair, compared in upper case, gets a fixed
                    // short form instead of the last name.
                    if (FirstName.ToUpper() == "KURT" && LastName.ToUpper() == "BUSCH") return "KU Busch";
                    return LastName;
                }
                else
                {
                    // Splitting happens only when LastName is empty and the first name has a space
                    // but no "jr" in any case; a name containing "jr" falls through to the joined
                    // form below.
                    if (Utils.HasValue(FirstName) && FirstName.Contains(' ') && !FirstName.ToLower().Contains("jr") && !Utils.HasValue(LastName))
                    {
                        string[] parts = FirstName.Split(' ');
                        if (parts.Length == 2) return parts[1];//Ej: Felix Rosenqvist
                        if (parts.Length == 3 && parts[1].ToLower() == "pablo") return parts[2]; //Ej: Juan Pablo Montoya
                        return FirstName.Substring(FirstName.IndexOf(' ') + 1);
                    }
                    return string.Format("{0} {1}", FirstName, LastName).Trim();
                }
            }
        }

        public RaceResultMessage() { }
        public RaceResultMessage(string[] fields) : base(fields)
        {
            try
            {
                // These three speeds are never assigned later in the constructor, so they keep the
                // "--.---" placeholder.
                this.BestLapSpeed = this.AvgSpeedQual = this.LastLapSpeed = "--.---";
                ResultID = Data[0];
                Deleted = Data[1];
                Marker = Data[2];
                Rank = Utils.FromHexToNumber(Data[3]);
                OverallRank = Utils.FromHexToNumber(Data[4]);
                StartPosition = Utils.FromHexToNumber(Data[5]);
                BestLapTime = Utils.FromHexToTimeSpanString(Data[6],true);
                BestLap = Utils.FromHexToNumber(Data[7]);
                LastLapTime = Utils.FromHexToTimeSpanString(Data[8], true);
                Laps = Utils.FromHexToNumber(Data[9]);
                TotalTime = Utils.FromHexToTimeSpanString(Data[10], true);
                LastWarmUpQualTime = Utils.FromHexToTimeSpanString(Data[11], true);
                Lap1Qual = Utils.FromHexToTimeSpanString(Data[12], true);
                Lap2Qual = Utils.FromHexToTimeSpanString(Data[13], true);
                Lap3Qual = Utils.FromHexToTimeSpanString(Data[14], true);
                Lap4Qual = Utils.FromHexToTimeSpanString(Data[15], true);
                TotalQual = Utils.FromHexToTimeSpanString(Data[16], true);
                CarStatus = Utils.FromHexToNumber(Data[17]);
                Diff = Data[18];
                Gap = Data[19];
                OnTrack = Data[20];
                PitStops = Utils.FromHexToNumber(Data[21]);
                LastPitLap = Utils.FromHexToNumber(Data[22]);
                SincePitLaps = Utils.FromHexToNumber(Data[23]);
                FlagStatus = Data[24];
                CarNumber = Data[25];
                FirstName = Data[26];
                LastName = Data[27];
                Class = Data[28];
                Equipment = Data[29];
                License = Data[30];
                Team = Data[31];
                TotalEntrantPoints = Utils.FromHexToNumber(Data[32]);
                TotalDriverPoints = Utils.FromHexToNumber(Data[33]);
                Comment = Data[34];
                TotalChassisPoints = Utils.FromHexToNumber(Data[35]);
                TotalEnginePoints = Utils.FromHexToNumber(Data[36]);
                OffTrack = Data[37];
                NonTowRank = Utils.FromHexToNumber(Data[38]);
                NonTowLap = Utils.FromHexToNumber(Data[39]);
                NonTowTime = Utils.FromHexToTimeSpanString(Data[40], true);
                OnTrackPasses = Utils.FromHexToNumber(Data[41]);
                OvertakeRemaining = Utils.FromHexToNumber(Data[42]);
                TireType = Utils.FromHexToNumber(Data[43]);

                // Each raw time is the converted number divided by 10000.0, so 405000 gives 40.5.
                RawBL = Utils.FromHexToNumber(Data[6])/10000.0;
                RawLL = Utils.FromHexToNumber(Data[8])/10000.0;
                RawQL1 = Utils.FromHexToNumber(Data[12])/10000.0;
                RawQL2 = Utils.FromHexToNumber(Data[13])/10000.0;
                RawQL3 = Utils.FromHexToNumber(Data[14])/10000.0;
                RawQL4 = Utils.FromHexToNumber(Data[15])/10000.0;
                // RawTotal sums all four qualifying laps, while RawQualCount counts only the
                // positive ones; with laps of 40.0 and 40.5 and two zero laps, the total is 80.5,
                // the count is 2 and RawAvg is 40.25.
                RawTotal = RawQL1 + RawQL2 + RawQL3 + RawQL4;
                RawQualCount = (RawQL1 > 0 ? 1 : 0) + (RawQL2 > 0 ? 1 : 0) + (RawQL3 > 0 ? 1 : 0) + (RawQL4 > 0 ? 1 : 0);
                // With no positive qualifying lap the divisor is 0, which for double gives NaN or
                // an infinity rather than an exception.
                RawAvg = RawTotal / RawQualCount;
                // String concatenation treats a null Class or CarNumber as empty, so Class "X" and
                // car "10" give "/X/10", and a null Class gives "//10".
                UrlChip = "/" + Class + "/" + CarNumber;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns null for fewer than five parts; rows that are still too short construct anyway,
        /// with their later properties unset.
        /// </summary>
        public static RaceResultMessage FromString(string csv, char sep = '¦')
        {
            string[] splitted = csv.Split(sep);
            if (splitted == null || splitted.Length < 5) return null;

            return new RaceResultMessage(splitted);
        }

        override public string GetId()
        {
            return this.CarNumber;
        }

        /// <summary>
        /// SetId ignores its value, so the identity stays the car number.
        /// </summary>
        override public void SetId(string value)
        {
            
        }
    }
}
