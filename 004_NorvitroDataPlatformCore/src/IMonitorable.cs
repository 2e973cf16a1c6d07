/*
 * Lets a type expose the MonitorId that identifies it to monitoring.
 */
using Norvitro.DataPlatform.Core.Monitoring.Types;

namespace Norvitro.DataPlatform.Core
{
    public interface IMonitorable
    {
        MonitorId MonitorId { get; }
    }
}
