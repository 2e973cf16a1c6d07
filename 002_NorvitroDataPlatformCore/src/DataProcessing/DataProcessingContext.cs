/*
 * Collects the outcome of one processing run that several threads may update at once. It holds a
 * success count kept with Interlocked, a list of errors added under a lock, a progress text, and
 * the cancellation token the run should watch. FailedItemCount is simply the number of recorded
 * errors.
 */
using Norvitro.DataPlatform.Core.Monitoring.Types;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Norvitro.DataPlatform.Core.DataProcessing
{
    public class DataProcessingContext
    {
        public readonly string ProcessorName;
        /// <summary>
        /// This is a field rather than a property so that Interlocked can update it by ref; writing
        /// it directly would bypass that.
        /// </summary>
        public int SuccessItemCount;
        public string Progress;
        public readonly List<Exception> Errors;
        public readonly CancellationToken CancellationToken;
        public long DurationFetch { get; set; }
        public long DurationSave { get; set; }
        public DateTime StartTime { get; set; }
        public MonitorTaskStatus TaskStatus { get; set; }

        object _Lock = new object();

        public DataProcessingContext(string processorName, CancellationToken cancellationToken)
        {
            CancellationToken = cancellationToken;
            ProcessorName = processorName;
            Errors = new List<Exception>();
            // Local time, taken when the context is constructed.
            StartTime = DateTime.Now;
        }

        /// <summary>
        /// Uses the default token, which never signals, so IsCancellationRequested stays false.
        /// </summary>
        public DataProcessingContext(string processorName)
            :this(processorName, default(CancellationToken))
        {
            
        }

       

        public void IncrementSuccessCount()
        {
            // AddSuccess adds through Interlocked too, so neither loses the other's updates.
            Interlocked.Increment(ref SuccessItemCount);
        }

        public void AddError(Exception ex)
        {
            lock (_Lock)
            {
                Errors.Add(ex);
            }
        }

        public void AddSuccess(int number)
        {
            lock (_Lock)
            {
                Interlocked.Add(ref SuccessItemCount, number);
            }
        }

        public void SetProgress(string progressMessage)
        {
            lock (_Lock)
            {
                Progress = progressMessage;
            }
        }

        public void SetProgress(object o1, object o2)
        {
            lock (_Lock)
            {
                Progress = string.Format("{0} / {1}", o1, o2);
            }
        }

        /// <summary>
        /// Reads Count without taking _Lock, so a value read while another thread is inside
        /// AddError may already be stale.
        /// </summary>
        public int FailedItemCount { get { return Errors.Count; } }
        public bool IsCancellationRequested { get { return this.CancellationToken.IsCancellationRequested; } }
    }
}
