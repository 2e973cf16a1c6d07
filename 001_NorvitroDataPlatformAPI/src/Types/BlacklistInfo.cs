/*
 * Table row pairing an IP string of up to 50 characters with a path of up to 100.
 */
using ServiceStack.DataAnnotations;

namespace Norvitro.DataPlatform.API.Types {
    public class BlacklistInfo {
        [AutoIncrement]
        public int Id {get;set;}
        [StringLength(50)]
        public string ip {get;set;}
        [StringLength(100)]
        public string path {get;set;}
    }
}
