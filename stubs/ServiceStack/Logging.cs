// Stand-in for ServiceStack's logging API (ServiceStack.Logging), which is not served on NuGet here.
using System;

namespace ServiceStack.Logging
{
    /// <summary>
    /// Unlike ServiceStack's ILog, this interface has no Debug methods and no IsDebugEnabled, so
    /// code built against it can only log at the Info, Warn, Error and Fatal levels shown here.
    /// </summary>
    public interface ILog
    {
        void Info(object message);
        void InfoFormat(string format, params object[] args);
        void Warn(object message);
        void Error(object message);
        void Error(object message, Exception exception);
        void ErrorFormat(string format, params object[] args);
        void Warn(object message, Exception exception);
        void WarnFormat(string format, params object[] args);
        void Fatal(object message, Exception exception);
    }

    public interface ILogFactory
    {
        ILog GetLogger(string typeName);
        ILog GetLogger(Type type);
    }

    /// <summary>Holds the process-wide log factory; logs nothing until a factory is set.</summary>
    public static class LogManager
    {
        /// <summary>
        /// Setting LogFactory to null here makes GetLogger throw, whereas ServiceStack's LogManager
        /// falls back to a NullLogFactory when none is set.
        /// </summary>
        public static ILogFactory LogFactory { get; set; } = new NullLogFactory();

        public static ILog GetLogger(Type type)
        {
            return LogFactory.GetLogger(type);
        }
    }

    public class NullLogFactory : ILogFactory
    {
        public ILog GetLogger(string typeName)
        {
            return new NullLog();
        }

        public ILog GetLogger(Type type)
        {
            return new NullLog();
        }

        class NullLog : ILog
        {
            public void Info(object message) { }
            public void InfoFormat(string format, params object[] args) { }
            public void Warn(object message) { }
            public void Error(object message) { }
            public void Error(object message, Exception exception) { }
            public void ErrorFormat(string format, params object[] args) { }
            public void Warn(object message, Exception exception) { }
            public void WarnFormat(string format, params object[] args) { }
            public void Fatal(object message, Exception exception) { }
        }
    }

    /// <summary>Writes each entry to the console as "LEVEL name: message".</summary>
    public class ConsoleLogFactory : ILogFactory
    {
        public ILog GetLogger(string typeName)
        {
            return new ConsoleLog(typeName);
        }

        public ILog GetLogger(Type type)
        {
            return new ConsoleLog(type.Name);
        }

        class ConsoleLog : ILog
        {
            readonly string name;
            public ConsoleLog(string name) { this.name = name; }
            void Write(string level, object message, Exception ex = null)
            {
                Console.WriteLine("{0} {1}: {2}{3}", level, name, message, ex == null ? "" : Environment.NewLine + ex);
            }
            public void Info(object message) { Write("INFO", message); }
            public void InfoFormat(string format, params object[] args) { Write("INFO", string.Format(format, args)); }
            public void Warn(object message) { Write("WARN", message); }
            public void Error(object message) { Write("ERROR", message); }
            public void Error(object message, Exception exception) { Write("ERROR", message, exception); }
            public void ErrorFormat(string format, params object[] args) { Write("ERROR", string.Format(format, args)); }
            public void Warn(object message, Exception exception) { Write("WARN", message, exception); }
            public void WarnFormat(string format, params object[] args) { Write("WARN", string.Format(format, args)); }
            public void Fatal(object message, Exception exception) { Write("FATAL", message, exception); }
        }
    }
}
