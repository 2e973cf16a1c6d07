/*
 * Carries a single long value named Db.
 */
namespace Norvitro.DataPlatform.API.Types
{
    public class Timing
    {
        public long Db { get; set; }
    }
}
