using ServiceStack.Logging;

namespace Norvitro.DataPlatform.Core.Helpers
{
    public static class LogHelper
    {
        /// <summary>The logger named after the caller's type.</summary>
        public static ILog For(object caller)
        {
            return LogManager.GetLogger(caller.GetType());
        }
    }
}
