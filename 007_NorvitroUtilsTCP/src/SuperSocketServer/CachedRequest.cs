/*
 * Holds a Key and a string-to-string map of requests. Clone builds a new instance with the same
 * Key and its own copy of the dictionary, so adding or removing entries on the clone leaves the
 * original's map untouched.
 */
#region Usings

using System;
using System.Net.Sockets;
using System.Timers;
using System.Collections.Generic;

using ServiceStack.Logging;

using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Config;
using SuperSocket.SocketBase.Logging;
using SuperSocket.SocketBase.Protocol;
#endregion

namespace Norvitro.Utils.TCP.SuperSocketServer {
    public class CachedRequest : ICloneable
    {
        public object Clone()
            {
            return new CachedRequest(){Key = this.Key,
                                                   Requests = new Dictionary<string,string>(this.Requests)
                                                   };
            }

        public string Key { get; set; }
        public Dictionary<string, string> Requests = new Dictionary<string, string>();
    }
    }
