/*
 * Activity levels numbered 0 to 5 in declared order, so numeric comparisons follow that order.
 */
namespace Norvitro.DataPlatform.API.Types
{
    public enum ActivityLevelTypes
    {
        none = 0,
        critical = 1,
        error = 2,
        warn = 3,
        info = 4,
        debug = 5,
    }

}
