using System;
using System.Linq;

namespace Norvitro.Lorvolin.Common.Types
{
    /// <summary>
    /// Live session state: flag, clocks and lap counters.
    /// </summary>
    public class RaceStatus
    {
        public int Id { get; set; }

        public string Flag { get; set; }
        public string Clock { get; set; }

        public string RaceTime { get; set; }
        public string RaceTimeMinutes
        {
            get
            {
                TimeSpan t = TimeSpan.FromMinutes(0);
                if(TimeSpan.TryParse(this.RaceTime, out t))
                {
                    // Total minutes are kept past the hour: "01:05:09" shows as "65:09". Text that
                    // does not parse is returned as it is.
                    return (int)t.TotalMinutes + ":" + t.Seconds.ToString("00");
                }
                return this.RaceTime;
            }
        }

        private string _TimeToGo = "";
        public string TimeToGo
        {
            get { return (Utils.HasValue(this._TimeToGo) ? this._TimeToGo : ""); }
            set { this._TimeToGo = value; }
        }

        // override normal lap progression from MLP / Manual sanctioning, given that we trust mlp's current lap
        public int? MLPLapCurrent { get; set; }

        public int LapCurrent
        {
            get
            {
                if (this.MLPLapCurrent.HasValue) { return this.MLPLapCurrent.Value; }
                // The lap under way counts one past the completed laps while laps remain. Example:
                // 50 total with 10 to go gives 41, and 0 to go gives 50.
                var cur = this.LapsTotal - this.LapsToGo + (this.LapsToGo > 0 ? 1 : 0);
                return cur < 0 ? 0 : cur;
            }
        }

        public int LapCompleted
        {
            get
            {
                var lap = this.LapsTotal - this.LapsToGo;
                return lap < 0 ? 0 : lap;
            }
        }

        public int LapsTotal { get; set; }

        /// <summary>
        /// 1000 itself passes through unchanged; only values above 1000 map to LapsTotal.
        /// </summary>
        private int lapsToGo = 0; // ML/RP always send < 1000, announcements send 9999
        public int LapsToGo
        {
            get
            {
                // default value
                if(this.lapsToGo <= 0)
                {
                    return 0;
                }
                // ML/RP represents percent distance completed as < 1000, an announcement would send 9999 laps to go
                if (this.lapsToGo > 1000)
                {
                    return this.LapsTotal;
                }
                // all other values are passed through as-is
                return this.lapsToGo;
            }
            set { this.lapsToGo = value; }
        }

        public int CountdownMinutes { get; set; }
        /// <summary>
        /// Time left = CountdownMinutes minus the elapsed RaceTime, clamped to "0:00". Example: 60
        /// min countdown at 45:30 elapsed gives "14:30". Hours in the difference are not shown.
        /// </summary>
        public string TimeToGoManual
        {
            // display time to go string when count down is > 0, overriding timing system's time to go time
            get
            {
                if (this.CountdownMinutes > 0)
                {
                    TimeSpan t = TimeSpan.FromMinutes(90);
                    if(TimeSpan.TryParse(this.RaceTime, out t))
                    {
                        TimeSpan diff = TimeSpan.FromMinutes(this.CountdownMinutes) - t;
                        if(diff.TotalSeconds < 0)
                        {
                            return "0:00";
                        }
                        return Math.Abs(diff.Minutes).ToString() + ":" + Math.Abs(diff.Seconds).ToString("00");
                    }
                }
                return "";
            }
        }

        /// <summary>
        /// The getter clamps values above 1000 to LapsTotal, so LapsToGo reads 9999 only when
        /// LapsTotal is 9999.
        /// </summary>
        public string RaceFlag
        {
            get
            {
                // calculated finish and checkered when timing isn't providing them
                if (this.LapsToGo != 9999 && this.LapsTotal != 9999)
                {
                    // Example: total 50, with LapsToGo 1 and LapCurrent 50, gives "checkered";
                    // LapsToGo 0 and LapCurrent 50 give "finish".
                    if (this.LapsToGo == 0 && this.LapCurrent == this.LapsTotal)
                    {
                        return "finish";
                    }
                    else if(this.LapsToGo == 1 && this.LapCurrent == this.LapsTotal)
                    {
                        return "checkered";
                    }
                }
                // else, default to timing's flag when it isn't calculated
                return this.Flag;
            }
        }

        public int greenLaps { get; set; }
        public int yellowLaps { get; set; }
        public int yellowCount { get; set; }

        public string averageSpeed { get; set; }
        public string currentLeader { get; set; }

        public DateTime updatedAt { get; set; }

        public string RaceMode { get; set; }

        public RaceStatus()
        {
            this.Id = 0;
        }

        public void Update()
        {
            this.updatedAt = DateTime.Now;
        }
    }
}
