using System;
using System.Threading;
using System.Threading.Tasks;

namespace Norvitro.DataPlatform.Core.Helpers
{
    /// <summary>
    /// An action running on its own long-running task with a token that Cancel signals.
    /// </summary>
    public class CancelableTask : IDisposable
    {
        readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        Task task;

        public static CancelableTask Run(Action<CancellationToken> action)
        {
            var result = new CancelableTask();
            result.task = Task.Factory.StartNew(() => action(result.cancellation.Token), TaskCreationOptions.LongRunning);
            return result;
        }

        /// <summary>Signals the token and waits up to ten seconds for the action to end.</summary>
        public void Cancel()
        {
            cancellation.Cancel();
            task.Wait(TimeSpan.FromSeconds(10));
        }

        public void Dispose()
        {
            cancellation.Dispose();
        }
    }
}
