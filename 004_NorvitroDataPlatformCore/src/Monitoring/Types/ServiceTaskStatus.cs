/*
 * Tracks one named service task as it runs. StartTask stamps the start time and starts a fresh
 * stopwatch, and StopTask stamps the finish and stops it. Worker code raises the counters through
 * Interlocked calls and appends error lines. The read-only properties expose durations, counts and
 * errors, and ServiceStack persists them under the table alias ServiceTaskStatus.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;

using ServiceStack.DataAnnotations;

namespace Norvitro.DataPlatform.Core.Monitoring.Types
{
    [Alias("ServiceTaskStatus")]
    [DataContract]
	public class ServiceTaskStatus
	{
		public ServiceTaskStatus()
		{
		}
        
		public ServiceTaskStatus(string name)
		{
			TaskName = name;
		}

		/// <summary>
		/// TaskName is the primary key. The parameterless constructor leaves it null.
		/// </summary>
		[DataMember, PrimaryKey]
		public string TaskName { get; set; }

		[DataMember] public DateTime? LastStartTime { get; set; }
		[DataMember] public DateTime? LastFinishTime { get; set; }

		[DataMember]
		public long? LastDurationSeconds
		{
			get
			{
				if(LastStartTime != null && LastFinishTime != null)
				{
                    // Convert.ToInt64 rounds the fractional seconds to the nearest whole number,
                    // so 90.6 s becomes 91. If either timestamp is missing, the result is 0.
                    return Convert.ToInt64(LastFinishTime.Value.Subtract(LastStartTime.Value).TotalSeconds);
				}
				return 0;
			}
		}

		[DataMember] 
		public string Errors
		{
			get { return _errors.ToString(); }
			set
			{
				// The setter replaces all accumulated error text with the given value.
				_errors = new StringBuilder(value);
			}
		}

		long _processedRecordCount = 0;

		[DataMember]
		public long UpdatedRecordCount { get { return _updatedRecordCount; } }
		long _updatedRecordCount = 0;

		[DataMember]
		public long ProcessedRecordCount { get { return _processedRecordCount; } }
		
		[DataMember]
		public long ErrorCount { get { return _errorCount; } }
		
		long _errorCount = 0;
        
        StringBuilder _errors = new StringBuilder();
		
		[Ignore]
		public int CurrentAge
		{
			get
			{
				// While a run is in progress (the finish is not after the start), the age is the
				// whole seconds since the start. A task started 30.7 s ago gives 30, because the
				// cast truncates.
				if(LastStartTime == null && LastFinishTime == null)
				{
					return 0;
				}

				if(LastFinishTime > LastStartTime)
				{
                    return (int)LastFinishTime.Value.Subtract(LastStartTime.Value).TotalSeconds;
				}
				else
				{
                    return (int)DateTime.Now.Subtract(LastStartTime.Value).TotalSeconds;
                }
			}
		}

		public void StartTask()
		{
			LastStartTime = DateTime.Now;
			// A new stopwatch is created on each start, so RunningTime counts only the current
			// run.
			_timer = new Stopwatch();
			_timer.Start();
		}

		public void StopTask()
		{
			LastFinishTime = DateTime.Now;
			_timer.Stop();
		}

		[DataMember]
		public TimeSpan? RunningTime
		{
			get
			{
				if(_timer != null)
				{
					// This keeps ticking while the task runs and freezes once StopTask is called.
					return _timer.Elapsed;
				}
				return null;
			}
		}

		[DataMember]
		[Ignore]
		public string RunningTimeString
		{
			get
			{
				if(_timer != null)
				{
					// The default TimeSpan format is used, such as "00:01:30.5000000".
					return _timer.Elapsed.ToString();
				}
				else
				{
					return "N/A";
				}
			}
		}

		Stopwatch _timer = new Stopwatch();

		public void IncrementUpdatedRecords()
		{
			// Interlocked keeps increments from concurrent workers from being lost.
			Interlocked.Increment(ref _updatedRecordCount);
		}
		
		public void IncrementUpdatedRecords(int nbUpdated)
		{
			Interlocked.Add(ref _updatedRecordCount,nbUpdated);
		}

		public void IncrementProcessedRecords()
		{
			Interlocked.Increment(ref _processedRecordCount);
		}

		public void IncrementProcessedRecords(int nbProcessed)
		{
			Interlocked.Add(ref _processedRecordCount,nbProcessed);
		}
		
		public void IncrementErrorCount()
		{
			Interlocked.Increment(ref _errorCount);
		}
		
		public void AddError(string error)
		{
			// Each error goes on its own line, and Errors returns them all as one string.
			_errors.AppendLine(error);
		}

	}
}
