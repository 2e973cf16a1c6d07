/*
 * Holds the record of one monitor task run, mapped by ServiceStack to a MonitorTaskStatus table
 * and serializable as a data contract. The constructor gives every field except Id, MonitorId,
 * StartTime and HadErrors a non-null starting value. SetMonitorId then copies the numeric id and
 * code from a MonitorId into the two flat columns.
 */
using System;
using System.Runtime.Serialization;
using ServiceStack.DataAnnotations;

namespace Norvitro.DataPlatform.Core.Monitoring.Types
{
    [Alias("MonitorTaskStatus")]
    [DataContract]
	public class MonitorTaskStatus
	{
		/// <summary>
		/// String fields start as "." rather than null. The 2000-01-01 date marks times that are
		/// not yet known. StartTime keeps DateTime.MinValue until a caller sets it.
		/// </summary>
		public MonitorTaskStatus()
		{
			MonitorIdCode = ".";
            FinishTime = new DateTime(2000, 1, 1);
            NextRunTime = FinishTime;
            DurationSeconds = 0;
			DurationFetch = 0;
			DurationSave = 0;

			SuccessCount = 0;
			ErrorCount = 0;
            
            Messages = ".";
            IntervalSeconds = 0;
			CurrentProgress = ".";
		}
		/// <summary>
		/// ServiceStack marks Id as the auto-increment primary key, so the database assigns it on
		/// insert.
		/// </summary>
		[DataMember][PrimaryKey][AutoIncrement] public long Id { get; set; }
		[DataMember] public long MonitorId { get; set; }
		[DataMember] public string MonitorIdCode { get; set; }
		
		[DataMember] public DateTime StartTime { get; set; }
		[DataMember] public DateTime? FinishTime { get; set; }
		
		[DataMember] public DateTime? NextRunTime { get; set; }
		[DataMember] public long? DurationSeconds { get; set; }
		[DataMember] public long? DurationFetch { get; set; }
		[DataMember] public long? DurationSave { get; set; }
		
		[DataMember] public long? SuccessCount { get; set; }
		[DataMember] public long? ErrorCount { get; set; }
		
		[DataMember] public string Messages { get; set; }
        [DataMember] public long? IntervalSeconds { get; set; }
		[DataMember] public string CurrentProgress { get; set; }
		[DataMember] public bool HadErrors { get; set; }
		

		public void SetMonitorId(MonitorId monitorid)
		{
			// A null monitor id yields 0 and an empty code. This differs from the "." that the
			// constructor puts in MonitorIdCode.
			if (monitorid == null)
			{
				MonitorId = 0;
				MonitorIdCode = "";
			}
			else
			{
				MonitorId = monitorid.id;
				MonitorIdCode = monitorid.code;
			}			
		}
	}
}
