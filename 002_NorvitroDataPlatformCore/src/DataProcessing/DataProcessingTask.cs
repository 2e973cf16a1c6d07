using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Norvitro.DataPlatform.Core.Helpers;
using Norvitro.DataPlatform.Core.Monitoring.Types;
using Norvitro.DataPlatform.Core.Types;

namespace Norvitro.DataPlatform.Core.DataProcessing
{
    /// <summary>
    /// Runs a processor on its own thread: after the initial delay, once every interval, each run
    /// with a fresh context whose status goes to the reporter.
    /// </summary>
    public class DataProcessingTask : IProcessingTask
    {
        readonly TaskResultReporter reporter;
        readonly IProcessorProvider processor;
        readonly int initialDelaySeconds;
        CancellationTokenSource cancellation;
        Thread thread;

        public DataProcessingTask(string name, string connectionString, TaskResultReporter reporter, IProcessorProvider processor, int initialDelaySeconds)
        {
            Name = name;
            this.reporter = reporter;
            this.processor = processor;
            this.initialDelaySeconds = initialDelaySeconds;
        }

        public string Name { get; private set; }

        public void Start()
        {
            cancellation = new CancellationTokenSource();
            var token = cancellation.Token;
            thread = new Thread(() => Run(token)) { IsBackground = true, Name = Name };
            thread.Start();
        }

        /// <summary>Waits for the run once; a second Stop, e.g. from Dispose, returns at once.</summary>
        public void Stop()
        {
            if (cancellation == null || cancellation.IsCancellationRequested)
                return;
            cancellation.Cancel();
            if (thread != Thread.CurrentThread)
                thread.Join(TimeSpan.FromSeconds(10));
        }

        public bool IsAlive()
        {
            return thread != null && thread.IsAlive;
        }

        public void Dispose()
        {
            Stop();
            if (cancellation != null)
                cancellation.Dispose();
        }

        void Run(CancellationToken token)
        {
            if (token.WaitHandle.WaitOne(TimeSpan.FromSeconds(initialDelaySeconds)))
                return;
            do
            {
                reporter.Report(RunOnce(token));
            }
            // A run that returns after Stop ends here, before the wait handle that Dispose releases.
            while (!token.IsCancellationRequested && !token.WaitHandle.WaitOne(TimeSpan.FromSeconds(processor.IntervalSeconds)));
        }

        /// <summary>One run of the processor; what it throws is counted as an error of the run.</summary>
        MonitorTaskStatus RunOnce(CancellationToken token)
        {
            var context = new DataProcessingContext(Name, token);
            var status = new MonitorTaskStatus { StartTime = context.StartTime, IntervalSeconds = processor.IntervalSeconds };
            context.TaskStatus = status;
            var watch = Stopwatch.StartNew();
            try
            {
                processor.Process(context);
            }
            catch (Exception ex)
            {
                context.AddError(ex);
                LogHelper.For(this).Error("Processor " + Name + " failed.", ex);
            }
            status.FinishTime = DateTime.Now;
            status.NextRunTime = status.FinishTime.Value.AddSeconds(processor.IntervalSeconds);
            status.DurationSeconds = (long)watch.Elapsed.TotalSeconds;
            status.DurationFetch = context.DurationFetch;
            status.DurationSave = context.DurationSave;
            status.SuccessCount = context.SuccessItemCount;
            status.ErrorCount = context.FailedItemCount;
            status.HadErrors = context.FailedItemCount > 0;
            status.Messages = status.HadErrors ? string.Join(Environment.NewLine, context.Errors.Select(e => e.Message)) : Name;
            status.CurrentProgress = context.Progress ?? ".";
            return status;
        }
    }
}
