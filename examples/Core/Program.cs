/*
 * Starts the Scheduler and polls until ExampleProcessor has run twice. It then writes one activity
 * entry and publishes one trigger, both through the 'Default' connection string, before stopping
 * the Scheduler. The static Runs counter is the only state shared between the processor and Main.
 */
using System;
using System.Configuration;
using System.Threading;
using Norvitro.DataPlatform.Core.DataProcessing;
using Norvitro.DataPlatform.Core.Monitoring;
using Norvitro.DataPlatform.Core.Monitoring.Types;
using Norvitro.DataPlatform.Core.Types;
using Norvitro.DataPlatform.Core.Utils;
using ServiceStack.Logging;

namespace Examples.Core
{
    /// <summary>A processor plug-in: this assembly is a Torroza*.dll, so the Scheduler finds it.</summary>
    public class ExampleProcessor : IProcessorProvider
    {
        /// <summary>
        /// Runs is incremented with Interlocked so the count stays right if Process is called on
        /// more than one thread at once.
        /// </summary>
        public static int Runs;
        public string ConnectionString { get; set; }
        public int InitialStartDelay { get { return 0; } }
        public int IntervalSeconds { get { return 1; } }
        public bool IsActive() { return true; }

        public void Process(DataProcessingContext context)
        {
            // Each run reports one success to the context.
            context.AddSuccess(1);
            Console.WriteLine("run {0}", Interlocked.Increment(ref Runs));
        }
    }

    /// <summary>Starts the Scheduler, lets the processor run twice, logs an activity, publishes a trigger and stops.</summary>
    class Program
    {
        static void Main()
        {
            LogManager.LogFactory = new ConsoleLogFactory();
            var scheduler = new Scheduler();
            scheduler.Start();
            // Polls every 100 ms with no timeout, so Main waits forever if the processor is never
            // called.
            while (ExampleProcessor.Runs < 2)
                Thread.Sleep(100);

            // If there is no 'Default' connection string, the indexer gives null and this line
            // throws NullReferenceException.
            string connection = ConfigurationManager.ConnectionStrings["Default"].ConnectionString;
            new ActivityLogger(connection).Log(new MonitorId { code = "01-02-03-04" }, ActivityLevelTypes.info, "two runs done", "example", 2, 100);
            new ServiceStackRepo(connection).PublishTrigger("/example", "two runs done");
            scheduler.Stop();
        }
    }
}
