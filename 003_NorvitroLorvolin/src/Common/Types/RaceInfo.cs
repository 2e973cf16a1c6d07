/*
 * Holds a race's descriptive details and four temperature strings, with updatedAt stamped at
 * construction and by each update call.
 */
using System;

namespace Norvitro.Lorvolin.Common.Types
{
    public class RaceInfo
    {
        public int Id { get; set; }

        public string RaceClass { get; set; }
        public string RaceName { get; set; }
        public string TrackName { get; set; }
        public string TrackLength { get; set; }
        public string Title { get; set; }
        public string Sponsor { get; set; }
        public string Location { get; set; }

        public string tempSF { get; set; }
        public string tempBS { get; set; }
        public string tempSS1 { get; set; }
        public string tempSS2 { get; set; }

        public DateTime updatedAt { get; set; }

        public RaceInfo()
        {
            this.Id = 0;
            this.update();
        }

        /// <summary>
        /// Setting other properties does not touch updatedAt; only this call and the constructor
        /// set it, using local time.
        /// </summary>
        public void update()
        {
            this.updatedAt = DateTime.Now;
        }
    }
}
