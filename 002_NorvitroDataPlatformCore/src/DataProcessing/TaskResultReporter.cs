using Norvitro.DataPlatform.Core.Monitoring;
using Norvitro.DataPlatform.Core.Monitoring.Types;

namespace Norvitro.DataPlatform.Core.DataProcessing
{
    /// <summary>
    /// Writes the status of each run to the MonitorTaskStatus table.
    /// </summary>
    public class TaskResultReporter
    {
        readonly ActivityLogger logger;

        public TaskResultReporter(string connectionString)
        {
            logger = new ActivityLogger(connectionString);
        }

        public void Report(MonitorTaskStatus status)
        {
            lock (logger)
            {
                logger.TaskStatus(status);
            }
        }
    }
}
