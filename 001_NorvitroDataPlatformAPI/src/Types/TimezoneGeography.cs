/*
 * Maps the TimezoneGeography table, pairing an Olson and a Microsoft timezone name per Id; OrmLite
 * creates both name columns as NVARCHAR(255).
 */
using ServiceStack.DataAnnotations;
using System.Runtime.Serialization;

namespace Norvitro.DataPlatform.API.Types
{
    [DataContract]
    [Alias("TimezoneGeography")]
    public class TimezoneGeography
    {
        [DataMember]
        public int Id { get; set; }
        [DataMember]
        [CustomField("NVARCHAR(255)")]
        public string TimezoneNameOlson { get; set; }
        [DataMember]
        [CustomField("NVARCHAR(255)")]
        public string TimezoneNameMicrosoft { get; set; }
    }
}
