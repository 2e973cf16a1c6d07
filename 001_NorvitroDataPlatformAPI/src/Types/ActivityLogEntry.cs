/*
 * An OrmLite row for one logged activity: the database gives it its id, and the read and dismissed
 * states are each kept as a flag plus an optional time.
 */
using System;
using ServiceStack.DataAnnotations;

namespace Norvitro.DataPlatform.API.Types
{
    /// <summary>
    /// One logged activity of a module and scope, read, dismissed and deleted through
    /// ActivityLogService.
    /// </summary>
    public class ActivityLogEntry
    {
        /// <summary>
        /// With [AutoIncrement], the database assigns Id on insert, so a new entry is built without
        /// one.
        /// </summary>
        [AutoIncrement]
        [PrimaryKey]
        public long Id { get; set; }
        public int ModuleId { get; set; }
        public int ScopeId { get; set; }
        public string ItemId { get; set; }
        public int ActivityLevelId { get; set; }
        public string Message { get; set; }
        public string MessageDetails { get; set; }
        public DateTime Timestamp { get; set; }
        public bool IsRead { get; set; }
        /// <summary>
        /// TimeRead and TimeDismissed are nullable, so an entry that has not been read or dismissed
        /// holds no time.
        /// </summary>
        public DateTime? TimeRead { get; set; }
        public bool IsDismissed { get; set; }
        public DateTime? TimeDismissed { get; set; }
        public string DismissedBy { get; set; }
    }
}
