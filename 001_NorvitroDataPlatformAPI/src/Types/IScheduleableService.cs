/*
 * Contract for services that supply a sequence of ScheduleableRequest objects.
 */
using System.Collections.Generic;
using ServiceStack.Configuration;

namespace Norvitro.DataPlatform.API.Types
{
    public interface IScheduleableService
    {
        IEnumerable<ScheduleableRequest> GetScheduleableRequests();
    }
}
