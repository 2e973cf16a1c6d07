/*
 * Declares the monitoring records: monitors, their activity rows, a current-level status and a
 * summary that groups them. MonitorActivity keeps its level both as a numeric id and as a name, so
 * both can be stored. MonitorId turns an eight-digit number into a dashed code whose four
 * two-digit parts are read as module, provider, group and item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ServiceStack.DataAnnotations;
using ServiceStack.OrmLite;
using System.Runtime.Serialization;
using Norvitro.DataPlatform.Core.Monitoring;

namespace Norvitro.DataPlatform.Core.Monitoring.Types
{
	#region Monitor Log Activity ################


	public class MonitorStatusSummary
	{
		[DataMember]
		public Monitor monitor { get; set; }

		[DataMember]
		public List<MonitorTaskStatus> taskStatus { get; set; }

		[DataMember]
		public MonitorStatus monitorStatus { get; set; }

		[DataMember]
		public MonitorActivity LastActivity { get; set; }

		[DataMember]
		public MonitorActivity LastActivityAlert { get; set; }

		public MonitorStatusSummary()
		{
			// Starts with an empty list, so callers can add task statuses without a null check.
			this.taskStatus = new List<MonitorTaskStatus>();
		}
	}



	[Alias("monitors")]
	[DataContract]
	public class Monitor
	{

		public Monitor()
		{
			this.DateCreated = DateTime.UtcNow;
			this.Activity = new List<MonitorActivity>();
		}



		[DataMember]
		public long Id { get; set; }

		[DataMember]
		public string IdCode { get; set; }

		[DataMember]
		public string Name { get; set; }	// combo of scope

		[DataMember]
		public bool IsIgnored { get; set; }

		[DataMember]
		public string ScopeName { get; set; }

		[DataMember]
		public string ScopeGroup { get; set; }

		[DataMember]
		public string ScopeProvider { get; set; }

		[DataMember]
		public string ScopeItem { get; set; }

		[DataMember]
		public DateTime? DateCreated { get; set; }

		/// <summary>
		/// Held only in memory; OrmLite skips this property when reading or writing the monitors
		/// table.
		/// </summary>
		[Ignore]
		public List<MonitorActivity> Activity { get; set; }

		[DataMember]
		public int? DisplayOrder { get; set; }


	}


	/// <summary>
	/// With no Alias, OrmLite names the table after the class.
	/// </summary>
	[DataContract]
	public class MonitorActivity
	{

		/// <summary>
		/// Every text column starts with a non-null placeholder and Timestamp starts at a fixed
		/// placeholder date; the logger overwrites Timestamp, the machine fields and the level.
		/// </summary>
		public MonitorActivity()
		{
			this.LevelTypeId = 0;
			this.LevelTypeName = "none";
			this.Timestamp = new DateTime(2000, 1, 1);
			this.MachineName = ".";
			this.MachineIP = ".";
			this.ItemCount = 0;
			this.Progress = 0;
			this.Message = ".";
			this.MessageTags = ".";
			this.MessageMore = ".";
		}


		[DataMember]
		[AutoIncrement]
		public long Id { get; set; }


		[DataMember]
		public long MonitorId { get; set; }


		[DataMember]
		public bool IsIgnored { get; set; }


		/// <summary>
		/// Not stored itself. Setting it writes both LevelTypeId and LevelTypeName, but setting
		/// LevelTypeId directly leaves the name as it was.
		/// </summary>
		[Ignore]
		public ActivityLevelTypes LevelType
		{
			get { return (ActivityLevelTypes)LevelTypeId; }
			set
			{
				LevelTypeId = (int)value;
				LevelTypeName = value.ToString();
			}
		}


		[DataMember]
		public int LevelTypeId { get; set; }


		[DataMember]
		public string LevelTypeName { get; set; }


		[DataMember]
		public DateTime Timestamp { get; set; }


		[DataMember]
		public string MachineName { get; set; }


		[DataMember]
		public string MachineIP { get; set; }


		[DataMember]
		public int? ItemCount { get; set; }


		[DataMember]
		public int? Progress { get; set; }


		[DataMember]
		public string Message { get; set; }


		[DataMember]
		public string MessageTags { get; set; }


		[DataMember]
		public string MessageMore { get; set; }

	}

	#endregion


	public class MonitorId
	{
		private long _id = 0;
		private string _code = "00-00-00-00";

		/// <summary>
		/// Setting 12345678 stores the code "12-34-56-78"; a value whose digit string is not
		/// exactly eight characters long, such as 1234567, keeps the plain digits.
		/// </summary>
		public long id
		{
			get { return _id; }
			set
			{
				this._id = value;
				this._code = value.ToString();
				if (this._code.Length == 8)
					this._code = string.Format("{0}-{1}-{2}-{3}",
						this._code.Substring(0, 2),
						this._code.Substring(2, 2),
						this._code.Substring(4, 2),
						this._code.Substring(6, 2));
			}
		}

		public string code
		{
			get { return _code; }
			set
			{
				// The code is kept exactly as given and is not reformatted.
				this._code = value;
				// Dashes are stripped before parsing, so "12-34-56-78" sets id to 12345678; a code
				// that does not parse sets id to 0.
				long.TryParse(value.Replace("-", ""), out this._id);
			}
		}

		public string module
		{
			// For "12-34-56-78" the four parts read 12, 34, 56 and 78; when the code is not in
			// that form, every part reads "99".
			get { return isCoded ? code.Substring(0, 2) : "99"; }
		}

		public string provider
		{
			get { return isCoded ? code.Substring(3, 2) : "99"; }
		}

		public string group
		{
			get { return isCoded ? code.Substring(6, 2) : "99"; }
		}

		public string item
		{
			get { return isCoded ? code.Substring(9, 2) : "99"; }
		}

		private bool isCoded
		{
			get
			{
				// Only an 11-character string that contains a dash counts; the default
				// "00-00-00-00" passes, so its parts read "00".
				return (_code.Length == 11 && _code.Contains('-'));
			}
		}

	}



	[DataContract]
	public class MonitorStatus
	{

		[DataMember]
		public long MonitorId		{ get; set; }	// this is the monitor being managed

		[DataMember]
		public ActivityLevelTypes CurrentLevel	{ get; set; }


		/// <summary>
		/// Both derived members are computed from CurrentLevel on each read and have no setters.
		/// </summary>
		[DataMember]
		public int CurrentLevel_num
		{
			get { return (int)CurrentLevel; }
		}

		[DataMember]
		public string CurrentLevel_name
		{
			get { return CurrentLevel.ToString(); }
		}

	}


}
