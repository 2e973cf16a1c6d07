/*
 * Keeps one driver's identity, results, live telemetry and display strings in one mutable record,
 * with Id and RegistrationNumber sharing a single value. Both constructors stamp CreatedAt and
 * call BumpLap(true), so the lap history starts as placeholders instead of null. On each lap,
 * BumpLap() pushes the current last-lap speed and time one slot deeper, and DoAvgCalc averages
 * whatever the four slots hold. UpdateFilename builds file and URL paths from DisplayName,
 * RegistrationNumber and a class name. The Trim properties pass times through trimTime, which
 * drops zero hour and minute fields.
 */
using System;
using System.Linq;

namespace Norvitro.Lorvolin.Common.Types
{
    public class DriverInfo
    {
        public DriverInfo()
        {
            Id = "0";
            CreatedAt = DateTime.Now;
            // Fills the gaps, deltas and lap history with "---" and "--.---", which DoAvgCalc
            // treats as no data: they fail to parse, and StringToSeconds maps "---" to 0.
            BumpLap(true);
            IsEligiblePoints = true;
        }

        public DriverInfo(string id)
        {
            this.RegistrationNumber = id;
            this.Number = id;
            CreatedAt = DateTime.Now;
            BumpLap(true);
            IsEligiblePoints = true;
        }

        public string Id
        {
            get { return this.RegistrationNumber; }
            set { this.RegistrationNumber = value; }
        }

        public string RegistrationNumber { get; set; }

        public string Number { get; set; }

        /// <summary>
        /// Pads the Id, not Number, to at least two characters with leading zeros, e.g. "7" becomes
        /// "07" while "123" stays; null or empty gives "".
        /// </summary>
        public string NumberPadded
        {
            get { return (string.IsNullOrEmpty(this.Id)) ? "" : this.Id.PadLeft(2, '0'); }
        }

        public string TransponderID { get; set; }

        public string ClassNumber { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        /// <summary>
        /// Joins whichever names are set with one space, e.g. FirstName "Ana" and no LastName gives
        /// "Ana"; both empty gives "".
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (string.IsNullOrEmpty(this.FirstName) && string.IsNullOrEmpty(this.LastName)) return "";
                if (string.IsNullOrEmpty(this.LastName)) return this.FirstName;
                if (string.IsNullOrEmpty(this.FirstName)) return this.LastName;
                return string.Format("{0} {1}", this.FirstName, this.LastName);
            }
        }

        public string DisplayNameShortUC
        {
            get { return this.DisplayNameShort.ToUpper(); }
        }

        /// <summary>
        /// With both names set, the result is usually just LastName, but a few shared surnames get
        /// the first-name initial in front, and some first names paired with those surnames get
        /// fixed forms.
        /// </summary>
        public string DisplayNameShort
        {
            get
            {
                if(Utils.HasValue(this.FirstName) && Utils.HasValue(this.LastName))
                {
                    // f is trimmed and upper-cased, so f[0] is a capital initial; l is only
                    // trimmed and keeps its own case, e.g. "sam" and "Jones" give "S Jones".
                    string f = this.FirstName.Trim().ToUpper(), l = this.LastName.Trim();
                    if(l.ToUpper() == "BUSCH")
                    {
                        return (f == "KURT") ? "KU Busch" : (f == "KYLE") ? "KY Busch" : $"{f[0]} {l}";
                    }
                    if(l.ToUpper() == "DILLON")
                    {
                        return (f == "TY") ? "Ty Dillon" : $"{f[0]} {l}";
                    }
                    if(l.ToUpper() == "JONES")
                    {
                        return $"{f[0]} {l}";
                    }
                    return this.LastName;
                }
                // exceptions for drivers who registered how they are called
                if (Utils.HasValue(this.FirstName) && this.FirstName.Contains(' ') && !this.FirstName.ToLower().Contains("jr") && !Utils.HasValue(this.LastName))
                {
                    // Handles a single FirstName field holding a full name: two words return the
                    // second, three words with "pablo" in the middle return the third, and
                    // anything else returns all text after the first space, e.g. "Ana Maria Lopez"
                    // gives "Maria Lopez".
                    string[] w = this.FirstName.Split(' ');
                    if (w.Length == 2) return w[1];
                    if (w.Length == 3 && w[1].ToLower() == "pablo") return w[2];
                    return this.FirstName.Substring(this.FirstName.IndexOf(' ') + 1);
                }
                // Covers a lone LastName, a lone one-word FirstName, or a FirstName containing
                // "jr"; null parts format as empty, and Trim removes the stray space.
                return string.Format("{0} {1}", this.FirstName, this.LastName).Trim();
            }
        }

        public string Nationality { get; set; }

        public string Sponsor { get; set; }

        public string Brand { get; set; }

        public string Team { get; set; }

        public bool IsRookie { get; set; }

        public bool IsWinner { get; set; }

        public bool IsEligiblePoints { get; set; }

        public bool IsScratched { get; set; }

        public bool IsRacing { get; set; }

        public bool IsExpertClass { get; set; }

        #region "Race Results"

        public int Position { get; set; }
        public int Rank { get { return this.Position; } set { this.Position = value; } }

        public int RankViaTelemetry
        {
            // Falls back to Position when no telemetry rank was set, e.g. RankViaTelemetryOrig 0
            // and Position 5 give 5, while 3 and 5 give 3.
            get { return (this.RankViaTelemetryOrig > 0) ? this.RankViaTelemetryOrig : this.Position; }
        }

        public int RankViaTelemetryOrig { get; set; }

        public int QualifyRank { get; set; }

        public int Laps { get; set; }

        public int BestLap { get; set; }

        public string TotalTime { get; set; }

        public string LastLapTime { get; set; }

        public string BestLapTime { get; set; }

        public string TimeBehindLeader
        {
            // Null reads back as "---"; the backing field starts as "", but both constructors
            // overwrite it with "---" through BumpLap(true).
            get { return (this._timeBehindLeader == null) ? "---" : this._timeBehindLeader; }
            set { this._timeBehindLeader = value; }
        }

        public string TimeBehindLeaderTrim
        {
            get { return this.trimTime(this.TimeBehindLeader); }
        }

        public string DeltaLeader { get; set; }

        public string DeltaDriver { get; set; }

        public string LastLapSpeed { get; set; }

        public string BestLapSpeed { get; set; }

        public string BestLapSpeedRounded { get; set; }

        public double TopSpeed { get; set; }

        #endregion

        #region "Telemetry"

        /// <summary>
        /// Only Speed, RPM and Throttle are checked, so a nonzero Brake, Gear or other channel
        /// alone does not count as telemetry.
        /// </summary>
        public bool HasTelemetry { get { return this.Speed != 0 || this.RPM != 0 || this.Throttle != 0; } }

        public double Speed { get; set; }

        public string SpeedKPH { get; set; }

        public string SpeedMPH { get; set; }

        public double SpeedRounded
        {
            // Math.Round without a mode rounds halves to even, so 150.5 gives 150 and 151.5 gives
            // 152.
            get { return Math.Round(this.Speed); }
        }

        public int RPM { get; set; }

        public int Throttle { get; set; }

        public int ThrottleRPM { get; set; }

        public int Brake { get; set; }

        public int Gear { get; set; }

        public int Boost { get; set; }

        public int Steering { get; set; }

        public bool Push2PassActive { get; set; }

        public int Push2PassRemain { get; set; }

        public int Push2PassSeconds { get; set; }

        public float TankFuel { get; set; }

        #endregion

        #region "Computers"

        public string TotalTimeTrim
        {
            get { return this.trimTime(this.TotalTime); }
        }

        public string LastLapTimeTrim
        {
            get { return this.trimTime(this.LastLapTime); }
        }

        public string BestLapTimeTrim
        {
            get { return this.trimTime(this.BestLapTime); }
        }

        public string LapsString { get { return this.Laps <= 0 ? "---" : this.Laps.ToString(); } }

        public string BestLapString { get { return this.BestLap <= 0 ? "---" : this.BestLap.ToString(); } }

        public string TopSpeedString { get { return this.TopSpeed <= 0 ? "---" : this.TopSpeed.ToString(); } }

        public string SpeedString { get { return this.Speed <= 0 ? "---" : this.Speed.ToString(); } }

        #endregion

        #region "Graphic Paths"

        public string Filename { get; set; }

        public string FileChip { get; set; }

        public string FileHeadshot { get; set; }

        public string UrlChip { get; set; }

        public string UrlHeadshot { get; set; }

        private string _timeBehindLeader = "";

        /// <summary>
        /// Trims time to minutes and seconds, removing hours.
        /// </summary>
        /// <param name="time">The string value to trim.</param>
        /// <returns>The trimmed string.</returns>
        private string trimTime(string time)
        {
            if (string.IsNullOrEmpty(time))
            {
                return string.Empty;
            }
            else if (!time.StartsWith("00:"))
            {
                // Without a zero hour field, only one leading zero is dropped, e.g. "01:02:03"
                // gives "1:02:03" and "0.5000" gives ".5000".
                return time.StartsWith("0") ? time.Substring(1) : time;
            }
            else
            {
                // Drops "00:" hours, then "00:" minutes if present, then one leading zero, e.g.
                // "00:01:23.456" gives "1:23.456" and "00:00:05.1" gives "5.1".
                string trimmed = time.Substring(3);
                if (trimmed.StartsWith("00:"))
                {
                    trimmed = trimmed.Substring(3);
                }
                if (trimmed.StartsWith("0"))
                {
                    trimmed = trimmed.Substring(1);
                }
                return trimmed;
            }
        }

        /// <summary>
        /// Called after LoadFromDatabase() and other reads/writes to get the enum'd chip and headshot paths
        /// </summary>
        /// <param name="raceClass">Driver's class i.e. Cup/Nationawide/Truck</param>
        /// <param name="urlPrefix">Uniform for every URL path value should have it i.e. http://127.0.0.1 for loopback on PC</param>
        /// <param name="filePrefix">Uniform for every file path value should have it i.e. c:\racing\art\ for directory portion of path</param>
        /// <param name="fileExt">File extension to specify i.e. .TGA</param>
        /// <param name="urlExt">Extension to specify i.e. .TGA</param>
        public void UpdateFilename(string raceClass = "", string urlPrefix = "", string filePrefix = "", string fileExt = "", string urlExt = "")
        {
            // With no class, only Filename is set, and FileChip and FileHeadshot keep their
            // earlier values for the URL build below, where a null one counts as empty.
            if (string.IsNullOrEmpty(raceClass))
            { // race/practice/qual 'all drivers' view
                // Lower-cases DisplayName, removes dots, turns spaces into underscores and appends
                // the registration number, e.g. "J. Doe" and "12" give "j_doe_12"; slashes are
                // kept in this branch.
                Filename = this.DisplayName.ToLower().Replace(".", "").Replace(" ", "_") + "_" + this.RegistrationNumber;
            }
            else
            {
                // Spaces are stripped from the class, e.g. class "Indy Lights" and registration
                // "12" give "\IndyLights\12".
                this.FileChip = @"\" + raceClass.Replace(" ", "") + @"\" + this.RegistrationNumber;
         
                if (this.DisplayName == "")
                {
                    // With no name to build from, Filename and the headshot path both reuse the
                    // chip path.
                    this.Filename = this.FileChip;
                    this.FileHeadshot = this.FileChip;
                }
                else
                {
                    // Uses the same cleaning as the no-class branch, plus "/" turned into "_",
                    // e.g. "\Cup\j_doe", which then gives Filename "\Cup\j_doe_12".
                    this.FileHeadshot = @"\" + raceClass.Replace(" ", "") + @"\" + this.DisplayName.ToLower().Replace(".", "").Replace(" ", "_").Replace("/", "_");
                    this.Filename = this.FileHeadshot + "_" + this.RegistrationNumber;
                }
            }
            // Builds each URL from the prefix, the path with backslashes turned into forward
            // slashes, and urlExt, e.g. prefix "P", chip "\Cup\12" and ".png" give "P/Cup/12.png".
            this.UrlChip = urlPrefix + (this.FileChip ?? "").Replace(@"\", "/") + urlExt;
            this.UrlHeadshot = urlPrefix + (this.FileHeadshot ?? "").Replace(@"\", "/") + urlExt;
            // Both file paths are cleared once the URLs are built, so a later call without a class
            // builds URLs from empty paths, giving just urlPrefix plus urlExt.
            this.FileChip = "";
            this.FileHeadshot = "";
            this.Filename = this.Filename.Replace(@"\", "/");
        }

        #endregion

        #region "Last Leg"

        public void DoAvgCalc()
        {
            double v1, v2, v3, v4 = 0.0;
            int cnt = 0;
            try
            {
                // Each slot that parses as a number adds one to cnt; placeholders such as "--.---"
                // do not.
                cnt += Double.TryParse(this.LastLapSpeed, out v1) ? 1 : 0;
                cnt += Double.TryParse(this.LastLapSpeed2, out v2) ? 1 : 0;
                cnt += Double.TryParse(this.LastLapSpeed3, out v3) ? 1 : 0;
                cnt += Double.TryParse(this.LastLapSpeed4, out v4) ? 1 : 0;
                // Adds the first cnt values, divides by cnt and formats to three decimals, e.g.
                // "200.1" and "199.9" in the first two slots with placeholders after give
                // "200.000". With no parsable slot, AvgSpeed4 keeps its old value.
                if(cnt > 0) this.AvgSpeed4 = ((( (cnt >= 1 ? v1 : 0.0) + (cnt >= 2 ? v2 : 0.0) + (cnt >= 3 ? v3 : 0.0) + (cnt == 4 ? v4 : 0.0) ) / cnt)).ToString("0.000");

            }
            catch (Exception) { }

            // Any exception in either block is swallowed, leaving that average as it was.
            try
            {
                cnt = 0;
                v1 = StringToSeconds(this.LastLapTime);
                v2 = StringToSeconds(this.LastLapTime2);
                v3 = StringToSeconds(this.LastLapTime3);
                v4 = StringToSeconds(this.LastLapTime4);
                double sum = ((v1 > 0 ? v1 : 0.0) + (v2 > 0 ? v2 : 0.0) + (v3 > 0 ? v3 : 0.0) + (v4 > 0 ? v4 : 0.0));
                // Only positive times are summed and counted, so placeholders and zero times are
                // left out of the average.
                cnt = (v1 > 0 ? 1 : 0) + (v2 > 0 ? 1 : 0) + (v3 > 0 ? 1 : 0) + (v4 > 0 ? 1 : 0);
                if (cnt > 0)
                {
                    var avgTime = sum / cnt;
                    // Under a minute, the average is plain seconds with four decimals, e.g. 45.5
                    // gives "45.5000".
                    if(avgTime < 60) this.AvgTime4 = avgTime.ToString("#.0000");
                    else
                    {
                        TimeSpan t = TimeSpan.FromSeconds(avgTime);
                        // Otherwise the format is m:ss plus the ticks within the second divided by
                        // 1000, a value from 0 to 9999, e.g. 83.25 s gives "1:23.2500"; Minutes
                        // drops any whole hours.
                        this.AvgTime4 = String.Format("{0}:{1:00}.{2:0000}", t.Minutes, t.Seconds, t.Ticks % TimeSpan.TicksPerSecond / 1000);
                    }
                }
            }
            catch (Exception) { }
        }

        public void BumpLap(bool clear = false)
        {
            if (clear)
            {
                this.TimeBehindLeader = "---";
                this.DeltaDriver = "---";
                this.DeltaLeader = "---";

                this.LastLapSpeed = this.BestLapSpeed = this.LastLapSpeed2 = this.LastLapSpeed3 = this.LastLapSpeed4 = "--.---";
                this.LastLapTime = this.BestLapTime = this.LastLapTime2 = this.LastLapTime3 = this.LastLapTime4 = "---";
                this.AvgSpeed4 = "--.---";
                this.AvgTime4 = "---";
            }
            else
            {
                // Shifts from the deepest slot upward, so each value is copied before it is
                // overwritten; the old slot-4 value is dropped, and LastLapSpeed and LastLapTime
                // themselves are left unchanged.
                this.LastLapSpeed4 = this.LastLapSpeed3;
                this.LastLapSpeed3 = this.LastLapSpeed2;
                this.LastLapSpeed2 = this.LastLapSpeed;

                this.LastLapTime4 = this.LastLapTime3;
                this.LastLapTime3 = this.LastLapTime2;
                // Slot 2 takes the trimmed form of LastLapTime while speeds move raw;
                // StringToSeconds still reads either "m:ss.fff" or plain seconds.
                this.LastLapTime2 = this.LastLapTimeTrim;
            }
        }

        public string LastLapTime2 { get; set; }
        public string LastLapTime3 { get; set; }
        public string LastLapTime4 { get; set; }
        public string LastLapSpeed2 { get; set; }
        public string LastLapSpeed3 { get; set; }
        public string LastLapSpeed4 { get; set; }
        public string AvgTime4 { get; set; }
        public string AvgSpeed4 { get; set; }

        #endregion

        #region "Misc"

        public DateTime CreatedAt { get; set; }

        public bool IsStarred { get; set; }

        public string Notes1 { get; set; }
        public string Notes2 { get; set; }

        #endregion

        #region "PitRoad / Pit Cycles"

        public int PitStopCount { get; set; }
        public int LastPittedLap { get; set; }
        public int LapsSinceLastPit { get; set; }

        #endregion

        #region "Race Recap"

        public int StartPosition { get; set; }
        public int LapsLed { get; set; }
        public int SeasonPoints { get; set; }

        #endregion

        public double StringToSeconds(string time)
        {
            double seconds = 0;
            // Null, empty, "---" and "00.0" all give 0, which DoAvgCalc skips as not positive.
            if (time == null || time == "" || time == "---" || time == "00.0") return seconds;
            // Only "m:s" with exactly one colon is converted, e.g. "1:23.456" gives 83.456;
            // "1:02:03" splits into three parts and returns 0, and int.Parse throws on a
            // non-integer minute part.
            if (time.Contains(':')) // To parse m:s.dec to seconds
            {
                string[] mmss = time.Split(':');
                if (mmss.Length == 2)
                {
                    seconds = (int.Parse(mmss[0]) * 60) + double.Parse(mmss[1]);
                }
            }
            else Double.TryParse(time, out seconds); // This will convert sec.dec to just seconds too
            return seconds;
        }
    }
}
