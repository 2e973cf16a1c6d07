/*
 * Records one car's pit stop, with its lap, time, tires and running order going in and coming out,
 * plus derived strings showing the order change.
 */
using System;

namespace Norvitro.Lorvolin.Common.Types
{
    public class PitRoad
    {
        public string Id { get { return this.Car; } set { this.Car = value; } }

        public string Car { get; set; }

        public string filename { get; set; }

        public string UrlChip { get; set; }

        public string UrlHeadshot { get; set; }

        public int Position { get; set; }

        public int Lap { get; set; }

        public int OrderIn { get; set; }

        public int OrderOut { get; set; }

        public double Time { get; set; }

        public int Tires { get; set; }

        public bool IsHighlight { get; set; }
        public bool IsFastest { get; set; }

        /// <summary>
        /// In minus out, e.g. OrderIn 5 and OrderOut 3 give 2, "plus" and "+2", while 3 and 5 give
        /// -2, "minus" and "-2".
        /// </summary>
        public int OrderDelta { get { return this.OrderIn - this.OrderOut; } }
        public string OrderDeltaPolarity { get { return OrderDelta == 0 ? "zero" : (OrderDelta > 0 ? "plus" : "minus"); } }
        public string OrderDeltaString { get { return OrderDelta == 0 ? OrderDelta.ToString() : (OrderDelta > 0 ? "+" : "-") + Math.Abs(OrderDelta); } }

        /// <summary>
        /// Replaces out-of-range values in place rather than rejecting them: tires outside 0 to 4,
        /// a negative time and negative orders all become 0. Returns the same instance so calls can
        /// chain.
        /// </summary>
        public PitRoad Sanitize()
        {
            if (this.Tires < 0 || this.Tires > 4) this.Tires = 0;
            if (this.Time < 0) this.Time = 0;
            if (this.OrderIn < 0) this.OrderIn = 0;
            if (this.OrderOut < 0) this.OrderOut = 0;

            return this;
        }
    }
}
