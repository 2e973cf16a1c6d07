/*
 * Pairs a cron expression string with an arbitrary request object.
 */
namespace Norvitro.DataPlatform.API.Types
{
    public class ScheduleableRequest
    {
        public string cron { get; set; }
        public object request { get; set; }
    }
}
