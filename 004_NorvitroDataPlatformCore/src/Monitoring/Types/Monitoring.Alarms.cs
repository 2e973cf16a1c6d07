/*
 * Declares the row shape for one recorded service call, mapped by OrmLite to the Activity_Calls
 * table and marked for DataContract serialization.
 */
using System;
using ServiceStack.DataAnnotations;
using System.Runtime.Serialization;

namespace Norvitro.DataPlatform.Core.Monitoring.Types
{

	#region Activity Calls ################

	[Alias("Activity_Calls")]
	[DataContract]
	public class ActivityCall
	{

		/// <summary>
		/// The database fills this on insert, so callers leave it at zero.
		/// </summary>
		[DataMember]
		[AutoIncrement]
		public long CallId { get; set; }

		[DataMember]
		public DateTime CallTime { get; set; }	// UTC time

		[DataMember]
		public string ServiceId { get; set; }

		[DataMember]
		public string Protocol { get; set; }

		[DataMember]
		public string ClientAddress { get; set; }

		[DataMember]
		public string DatabaseName { get; set; }

		[DataMember]
		public string RequestString { get; set; }

		[DataMember]
		public string RequestParameters { get; set; }

		/// <summary>
		/// All three timings are in milliseconds, and only DbExecTimeMs is a long.
		/// </summary>
		[DataMember]
		public long DbExecTimeMs { get; set; }

		[DataMember]
		public int VbExecTimeMs { get; set; }

		[DataMember]
		public int TotalExecTimeMs { get; set; }

		[DataMember]
		public string SQLQuery { get; set; }

		[DataMember]
		public long ResponseSizeBytes { get; set; }

	}

	#endregion




}
