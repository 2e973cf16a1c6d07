/*
 * Mutable settings record for one data feed. The constructors chain so that the defaults are set
 * first, and CopyAttributeValues overwrites this instance's fields from another record.
 */
using System;

namespace Norvitro.Lorvolin.Common.Types
{
    public class DataFeedSettings
    {

        public string Id { get; set; }
        public string Provider { get; set; }
        public Boolean Enabled { get; set; }
        public long HostId { get; set; }
        public string Mode { get; set; }
        public string LastReceived { get; set; }
        public Boolean DataLogEnabled { get; set; }
        public Boolean EnableTelemetry { get; set; }
        public int DisplayOrder { get; set; }
        public DateTime? LastActivity { get; set; }
        public Boolean? LastActivitySuccess { get; set; }
        public Boolean Visible { get; set; }

        /// <summary>
        /// Everything starts disabled, with logging and telemetry off but Visible true. The other
        /// constructors run this one first, so these defaults hold unless they override them.
        /// </summary>
        public DataFeedSettings()
        {
            this.Enabled = false;
            this.EnableTelemetry = false;
            this.DataLogEnabled = false;
            this.Visible = true;
        }

        public DataFeedSettings(string id, string provider)
            : this()
        {
            this.Id = id;
            this.Provider = provider;
        }

        /// <summary>
        /// Visible is assigned again after the chained constructors run, so passing false here is
        /// the only constructor path to a hidden record.
        /// </summary>
        public DataFeedSettings(string id, string provider, int displayOrder, Boolean visible = true)
            : this(id, provider)
        {
            this.DisplayOrder = displayOrder;
            this.Visible = visible;
        }

        /// <summary>
        /// Copies from the argument into this instance, not the other way round. Id, LastActivity,
        /// LastActivitySuccess and Visible are left unchanged, and a null argument changes nothing.
        /// </summary>
        public void CopyAttributeValues(DataFeedSettings target)
        {
            if (target != null)
            {
                this.Provider = target.Provider;
                this.Enabled = target.Enabled;
                this.HostId = target.HostId;
                this.Mode = target.Mode;
                this.LastReceived = target.LastReceived;
                this.DataLogEnabled = target.DataLogEnabled;
                this.EnableTelemetry = target.EnableTelemetry;
                this.DisplayOrder = target.DisplayOrder;
            }
        }
    }

}
