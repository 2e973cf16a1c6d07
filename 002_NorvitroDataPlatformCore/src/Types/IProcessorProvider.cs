using Norvitro.DataPlatform.Core.DataProcessing;

namespace Norvitro.DataPlatform.Core.Types
{
    /// <summary>
    /// A processor plug-in: the Scheduler finds its implementations in Torroza*.dll and runs each
    /// active one as a task.
    /// </summary>
    public interface IProcessorProvider
    {
        /// <summary>Set by the Scheduler before the first run.</summary>
        string ConnectionString { get; set; }

        /// <summary>Seconds to wait before the first run.</summary>
        int InitialStartDelay { get; }

        /// <summary>Seconds to wait between the end of one run and the start of the next.</summary>
        int IntervalSeconds { get; }

        bool IsActive();

        /// <summary>One run: reports its counts, errors and progress through the context.</summary>
        void Process(DataProcessingContext context);
    }
}
