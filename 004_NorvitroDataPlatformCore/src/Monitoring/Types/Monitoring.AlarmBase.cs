/*
 * Wraps an alarm type name and a details object of any type into one record and stores it in Redis
 * through a client typed to that record.
 */
using System.Collections.Generic;
using System.Linq;
using ServiceStack.Data;
using ServiceStack.DataAnnotations;
using Norvitro.DataPlatform.Core.Utils;
using Norvitro.DataPlatform.Core.Monitoring.Types;
using ServiceStack.OrmLite;
using System.Runtime.Serialization;
using ServiceStack.Redis;
using System.Collections;

namespace Norvitro.DataPlatform.Core.Monitoring.Types
{
	// For the saving and retreiving as Redis collection
	[DataContract]
    public class Alarm<T>
    {
		[DataMember]
		public string AlarmType;

		[DataMember]
		public T AlarmListDetails;

		public Alarm(string alarmType, T alarmListDetails)
		{
			this.AlarmListDetails = alarmListDetails;
			this.AlarmType = alarmType;
		}
		public static void SaveToRedis<TDetails>(IRedisClient redisClient, string alarmType, TDetails alarmListDetails)
		{
			Alarm<TDetails> alarm = new Alarm<TDetails>(alarmType, alarmListDetails);
			// The using block disposes the client that was passed in, so callers must not use that
			// client after this call.
			using (var redis = redisClient)
			{
				var client = redis.As<Alarm<TDetails>>();
				client.Store(alarm);
				//Get the stored alarms back from redis
				client.GetAll();
			}
		}
	}
}
