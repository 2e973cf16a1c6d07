/*
 * Maps one row of the ServiceSettings table: a setting keyed by its string Key, with a module id,
 * a value and a status.
 */
using ServiceStack.DataAnnotations;
using System.Runtime.Serialization;

namespace Norvitro.DataPlatform.API.Types
{
    [DataContract]
    [Alias("ServiceSettings")]
    public class ServiceSetting
    {
        [DataMember]
        [PrimaryKey]
        public string Key { get; set; }
        [DataMember]
        public int ModuleId { get; set; }
        [DataMember]
        public string Value { get; set; }
        [DataMember]
        public string Status { get; set; }
    }
}
