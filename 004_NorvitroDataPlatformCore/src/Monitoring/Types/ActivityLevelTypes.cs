/*
 * Activity levels take implicit values from none (0) to debug (5), in declared order.
 */
namespace Norvitro.DataPlatform.Core.Monitoring.Types
{
    public enum ActivityLevelTypes
    {
        none,
        critical,
        error,
        warn,
        info,
        debug
    }
}
