/*
 * Adapts logging between the two libraries. SuperSocket asks GetLog for a named logger, and each
 * call wraps a new ServiceStack logger that receives the Info and Error calls SuperSocket makes.
 */
using System;
using ServiceStack.Logging;

namespace Norvitro.Utils.TCP.SuperSocketServer
{
    /// <summary>
    /// SuperSocket log factory that hands SuperSocket's log calls to ServiceStack's LogManager.
    /// </summary>
    public class SuperSocketILogFactory : SuperSocket.SocketBase.Logging.ILogFactory
    {
        public SuperSocket.SocketBase.Logging.ILog GetLog(string name)
        {
            // LogManager.LogFactory is read at each GetLog call, not when this factory is made.
            return new SuperSocketLog(LogManager.LogFactory.GetLogger(name));
        }

        class SuperSocketLog : SuperSocket.SocketBase.Logging.ILog
        {
            readonly ILog log;

            public SuperSocketLog(ILog log)
            {
                this.log = log;
            }

            public void Info(object message)
            {
                log.Info(message);
            }

            public void Error(object message, Exception exception)
            {
                log.Error(message, exception);
            }
        }
    }
}
