/*
 * Test processors for the Scheduler, all called through IProcessorProvider; each subclass lists
 * that interface again, so its new members replace the inherited ones on interface calls.
 */
using System;
using System.Threading;
using Norvitro.DataPlatform.Core.DataProcessing;
using Norvitro.DataPlatform.Core.Types;

namespace TorrozaTestPlugin
{
    /// <summary>A processor plug-in for the Scheduler tests: counts its runs and items.</summary>
    public class CountingProcessor : IProcessorProvider
    {
        /// <summary>
        /// Shared by every subclass, but only CountingProcessor's own Process increments it.
        /// </summary>
        public static int Runs;
        public string ConnectionString { get; set; }
        public int InitialStartDelay { get { return 0; } }
        public int IntervalSeconds { get { return 1; } }
        public bool IsActive() { return true; }

        public void Process(DataProcessingContext context)
        {
            context.AddSuccess(3);
            context.SetProgress(3, 3);
            Interlocked.Increment(ref Runs);
        }
    }

    public class ThrowingProcessor : CountingProcessor, IProcessorProvider
    {
        public new void Process(DataProcessingContext context)
        {
            // Runs only through the interface; a CountingProcessor reference still calls the
            // counting version.
            throw new InvalidOperationException("feed unavailable");
        }
    }

    /// <summary>Ignores its cancellation: its run returns only when the test releases it.</summary>
    public class SlowProcessor : CountingProcessor, IProcessorProvider
    {
        public static readonly ManualResetEvent Started = new ManualResetEvent(false), Release = new ManualResetEvent(false);
        public new void Process(DataProcessingContext context)
        {
            Started.Set();
            // Waits at most 30 seconds; both events stay set until reset, so later runs pass
            // straight through.
            Release.WaitOne(30000);
        }
    }

    public class InactiveProcessor : CountingProcessor, IProcessorProvider
    {
        /// <summary>
        /// Interface calls see false, while CountingProcessor references still get true.
        /// </summary>
        public new bool IsActive() { return false; }
    }
}
