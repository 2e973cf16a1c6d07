/*
 * Holds one activity source's identity, its module, scope, component and data-provider ids and
 * names, and its display settings and log entries. The constructor stamps DateCreated with the
 * current UTC time and starts an empty Activities list, so a new instance has no null list.
 */
using ServiceStack.DataAnnotations;
using System;
using System.Collections.Generic;

namespace Norvitro.DataPlatform.API.Types
{
    public class ActivityGenerator
    {
        public long Id { get; set; }
        public string IdCode { get; set; }
        public bool IsIgnored { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public int ModuleId { get; set; }
        public int ScopeId { get; set; }
        public int ComponentId { get; set; }
        public int DataProviderId { get; set; }
        public string ModuleName { get; set; }
        public string ScopeName { get; set; }
        public string ComponentName { get; set; }
        public string DataProviderName { get; set; }
        public DateTime? DateCreated { get; set; }
        /// <summary>
        /// [Reference] keeps the entries out of this table's columns and handles them as related
        /// rows.
        /// </summary>
        [Reference]
        public List<ActivityLogEntry> Activities {get;set;}
        public int? DisplayOrder { get; set; }

        public ActivityGenerator()
        {
            DateCreated = DateTime.UtcNow;
            Activities = new List<ActivityLogEntry>();
        }

    }
}
