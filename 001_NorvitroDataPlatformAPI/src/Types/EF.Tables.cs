/*
 * The Id is an auto-incremented unsigned 64-bit key. The constructor stamps Timestamp with the
 * current UTC time, so a new row records when the object was created unless a caller sets it.
 */
using System;
using System.Collections.Generic;

using ServiceStack.DataAnnotations;

namespace Norvitro.DataPlatform.API.Types
{
	/// <summary>
	/// This stores an incoming request and the result.
	/// </summary>
	public class ApiRequest
	{
		[AutoIncrement]
		public ulong Id { get; set; }		
		public DateTime Timestamp { get; set; }
		public int ClientId { get; set; }
		public long RequestId { get; set; }
		public string ClientIp { get; set; }
		public string Url { get; set; }		
		//flags
		public bool IncludeResult { get; set; }
		public bool Subscribe { get; set; }
		public int RefreshRate { get; set; }
		//helpers
		public string Prefix { get; set; }
		public string TableKeys { get; set; }
		public List<string> Formats { get; set; }
		public List<string> Targets { get; set; }		
		public object Result { get; set; }
		public ApiRequest(){
			Timestamp = DateTime.UtcNow;
		}
	}
}
