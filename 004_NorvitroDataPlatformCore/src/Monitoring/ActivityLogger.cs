/*
 * Records monitor activity rows and task status rows in a database through OrmLite, either at once
 * or through an in-memory queue. LogQ builds an activity and enqueues it. A timer then drains the
 * queue on thread-pool threads by passing each head entry to Log, and removes the entry only after
 * its insert succeeds. The other Log overloads build an activity and insert it on the calling
 * thread. Both paths stamp the row with UTC time, the machine name and a cached IPv4 address.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using Norvitro.DataPlatform.Core.Utils;
using Norvitro.DataPlatform.Core.Monitoring.Types;
using ServiceStack.Logging;
using ServiceStack.OrmLite;

namespace Norvitro.DataPlatform.Core.Monitoring
{
	public class ActivityLogger
	{
		/// <summary>
		/// Cache for LocalIPAddress; while it is null or empty, the next call repeats the DNS
		/// lookup.
		/// </summary>
		private string ip = "";
		private Timer timer;
		private ConcurrentQueue<MonitorActivity> activityQueue;

		public string ConnectionString { get; set; }

		/// <summary>
		/// The repo is built on first use from ConnectionString as it is at that moment; setting
		/// ConnectionString later does not replace an existing repo.
		/// </summary>
		protected ServiceStackRepo Repo
		{
			get
			{
				repo = repo ?? new ServiceStackRepo(ConnectionString);
				return repo;
			}
		}

		private ServiceStackRepo repo = null;


		public ActivityLogger()
		{
			// The callback runs on thread-pool threads alongside callers of LogQ, so enqueue and
			// drain can overlap.
			timer = new Timer(FlushLogQueue);
			// First flush after one second, then every five seconds; the queue is created after
			// the timer starts, so a tick before the queue exists is caught and logged by the flush
			// handler.
			timer.Change(1000, 5000);
			activityQueue = new ConcurrentQueue<MonitorActivity>();
		}

		public ActivityLogger(string connectionString) : this()
		{
			ConnectionString = connectionString;
		}


		private void FlushLogQueue(object state)
		{
			try
			{
				// This returns early when the queue is empty, before the lock is taken.
				if (activityQueue.Count == 0)
					return;

				// Passes run one at a time, so a tick during a long pass never inserts the same head
				// entry again.
				lock (activityQueue)
				while (activityQueue.Count > 0)
				{
					MonitorActivity activity;
					// The entry is peeked, not dequeued, so it leaves the queue only after Log
					// reports a successful insert; on failure the loop stops and the same entry
					// stays at the head for the next tick, keeping the order.
					activityQueue.TryPeek(out activity);
					if (this.Log(activity))
						activityQueue.TryDequeue(out activity);
					else
						break;
				}
			}
			catch (Exception e)
			{ LogManager.GetLogger(GetType()).Error("Error flushing LogQ.", e); }
		}

		/// <summary>
		/// Returns at once and leaves the write to a later timer tick; MessageMore is not set here,
		/// so queued rows keep the default ".".
		/// </summary>
		public void LogQ(int monitorID, ActivityLevelTypes level, string message, string messageTag, int itemCount, int progress)
		{
			try
			{
				// Only critical and error activities get IsIgnored false; every other level is
				// stored as ignored.
				var activity = new MonitorActivity()
				{
					LevelType = level,
					Message = message,
					MessageTags = messageTag,
					MonitorId = monitorID,
					ItemCount = itemCount,
					Progress = progress,
					IsIgnored = level != ActivityLevelTypes.critical && level != ActivityLevelTypes.error
				};
				activity.Timestamp = DateTime.UtcNow;
				activity.MachineName = Environment.MachineName;
				activity.MachineIP = LocalIPAddress();
				Log(activity, true);
			}
			catch (Exception e)
			{ LogManager.GetLogger(GetType()).Error("Error in LogQ", e); }
		}

		public void Log(MonitorId monitorID, ActivityLevelTypes level, string message, string messageTag, int itemCount, int progress,string messageMore="")
		{
			Log(monitorID.id, level, message, messageTag, itemCount, progress, messageMore);
		}

		/// <summary>
		/// Writes on the caller's thread; failures are logged and swallowed, so the caller gets no
		/// signal.
		/// </summary>
		public void Log(long monitorID, ActivityLevelTypes level, string message, string messageTag, int itemCount, int progress, string messageMore="")
		{
			try
			{
				var activity = new MonitorActivity()
				{
					LevelType = level,
					Message = message,
					MessageTags = messageTag,
					MessageMore=messageMore,
					MonitorId = monitorID,
					ItemCount = itemCount,
					Progress = progress,
					IsIgnored = level != ActivityLevelTypes.critical && level != ActivityLevelTypes.error
				};
				activity.Timestamp = DateTime.UtcNow;
				activity.MachineName = Environment.MachineName;
				activity.MachineIP = LocalIPAddress();
				Log(activity, false);
			}
			catch (Exception e)
			{ LogManager.GetLogger(GetType()).Error("Error persisting log", e); }
		}


		/// <summary>
		/// Returns true when the activity was queued or inserted, and false for null input or when
		/// the insert throws; FlushLogQueue uses this to decide whether to dequeue.
		/// </summary>
		public bool Log(MonitorActivity activity,bool queue=false)
		{
			if (activity == null)
				return false;

			bool success = true;
			try
			{
				if (queue)
				{
					activityQueue.Enqueue(activity);
				}
				else
				{
					// The table check runs before every direct insert, so an empty database needs
					// no setup step.
					Repo.Db.CreateTableIfNotExists<MonitorActivity>();
					Repo.Db.Insert(activity, selectIdentity: false);
				}
			}
			catch (Exception e)
			{
				LogManager.GetLogger(GetType()).Error("Error persisting task status", e);
				success = false;
			}


			return success;
		}


		/// <summary>
		/// With update false, inserts the row and copies the generated key into status.Id from
		/// LastInsertId; with update true, OrmLite matches the row by its primary key.
		/// </summary>
		public long TaskStatus(MonitorTaskStatus status, bool update = false)
		{
			try
			{
				Repo.Db.CreateTableIfNotExists<MonitorTaskStatus>();
				if (update)
				{
					Repo.Db.Update(status);
				}
				else
				{
					Repo.Db.Insert(status, selectIdentity: false);
					status.Id = Repo.Db.LastInsertId();
				}
			}
			catch (Exception e)
			{
				LogManager.GetLogger(GetType()).Error("Error persisting task status", e);
			}
			return -1;
		}


		private string LocalIPAddress()
		{
			if (!string.IsNullOrEmpty(ip))
			{
				return this.ip;
			}

			// Otherwise, get the IP address from the machine

			if (!NetworkInterface.GetIsNetworkAvailable())
			{
				return null;
			}

			IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
			IPAddress address = host.AddressList
				.FirstOrDefault(q => q.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
					&& !q.ToString().StartsWith("169.254.")
					&& !q.ToString().EndsWith(".1"));
			// A null result leaves ip null, so a later call tries the lookup again.
			this.ip = address == null ? null : address.ToString();

			return this.ip;
		}

	}
}
