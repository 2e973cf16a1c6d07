using System;

namespace Norvitro.DataPlatform.Core.Types
{
    /// <summary>
    /// A task the Scheduler starts, watches and stops.
    /// </summary>
    public interface IProcessingTask : IDisposable
    {
        string Name { get; }
        void Start();
        void Stop();
        bool IsAlive();
    }
}
