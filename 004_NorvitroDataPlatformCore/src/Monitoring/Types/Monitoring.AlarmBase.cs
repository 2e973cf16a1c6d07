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
		/// <summary>
		/// The using block disposes the passed client, so the caller must not use it afterwards.
		/// </summary>
		public static void SaveToRedis<T>(IRedisClient myRedisClient, string alarmType, T alarmListDetails)
		{
			// This method's T shadows the class's T; the stored type is Alarm of the method's T.
			Alarm<T> alarm = new Alarm<T>(alarmType, alarmListDetails);
			using (var redis = myRedisClient)
			{
				var client = redis.As<Alarm<T>>();
				// Store goes through ServiceStack.Redis typed-client storage of Alarm values.
				client.Store(alarm);
				//Get the stored alarms back from redis
				client.GetAll();
			}
		}
	}
}
