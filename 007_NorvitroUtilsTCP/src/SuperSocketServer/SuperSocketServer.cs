/*
 * Runs a SuperSocket text server that passes each request line, with the client's IPv4 address, to
 * one shared ITcpServerTaskProcessor and sends back the result. When the cache duration is
 * positive and a cache object is given, answers are grouped under a symbol read from the request's
 * query string and kept in two concurrent dictionaries. A background thread rebuilds those
 * dictionaries every cache duration by running each recently recorded request again. Requests
 * without a symbol, and all requests while caching is off, go straight to the processor. Request
 * handlers and the refresh thread share both dictionaries, and a stored group is swapped for a new
 * object rather than edited.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Web;

using Norvitro.DataPlatform.API;

using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Config;
using SuperSocket.SocketBase.Protocol;


using System.Runtime.Caching;

namespace Norvitro.Utils.TCP.SuperSocketServer
{
    public class SuperSocketServer : AppServer
    {
        /// <summary>
        /// Every request and the refresh thread call the same processor instance; the refresh
        /// thread starts only when cacheDuration is above zero and cache is not null.
        /// </summary>
        public SuperSocketServer(int port, ITcpServerTaskProcessor processor, int maxClients, int outgoingQueueSize, SuperSocketILogFactory logFactory, int cacheDuration, MemoryCache cache)
        {
            _processor = processor;
            _cache = cache;
            _cacheDuration = cacheDuration;

            var rootConfig = new ConfigurationSource()
            {
                MinWorkingThreads = 2,
                MaxWorkingThreads = 30,
                MinCompletionPortThreads = 2,
                MaxCompletionPortThreads = 8,
                DisablePerformanceDataCollector = true
            };

            var serverConfig = new ServerConfig
            {
                Name = "Torroza TCP Server",
                Port = port,
                ListenBacklog = 300,
                SyncSend = false,
                Mode = SocketMode.Tcp,
                SendingQueueSize = outgoingQueueSize,
                MaxConnectionNumber = maxClients,
                KeepAliveTime = 3600,
                KeepAliveInterval = 60,
                TextEncoding = "utf-8"
            };

            Setup(rootConfig, serverConfig, logFactory: logFactory);

            NewRequestReceived += new RequestHandler<AppSession, StringRequestInfo>(appServer_NewRequestReceived);

            if (CacheIsEnabled)
            {
                // The thread is stored in a static field, so a second server instance overwrites
                // the reference held by the first. It runs in the background, so it does not keep
                // the process alive.
                _cacheUpdateThread = new Thread(new ThreadStart(() => Do_UpdateCache(_cacheDuration))) { IsBackground = true };
                _cacheUpdateThread.Start();
            }
        }

        void appServer_NewRequestReceived(AppSession session, StringRequestInfo requestInfo)
        {
            string outgoingMessage = string.Empty;
            // Null characters are trimmed first, and a key that is empty after trimming gets no
            // reply at all.
            string requestKey = requestInfo.Key.Trim('\0');
           
            if(requestKey.HasValue())
            {
                // An IPv4 client seen through an IPv6 socket is reported as a plain dotted IPv4
                // address.
                string requestor = session.RemoteEndPoint.Address.MapToIPv4().ToString();
                outgoingMessage = GetResult(requestKey, requestor);
                session.Send(outgoingMessage);
            }
        }

        /// <summary>
        /// A cached answer is returned only when caching is on and the request carries a symbol.
        /// Otherwise the processor runs for every call.
        /// </summary>
        private string GetResult(string request,string requestor = "")
        {
            if (CacheIsEnabled)
            {
                string requestSymbol = GetSymbol(request);
                if (requestSymbol.HasValue())
                {
                    DateTime lastExecuted = DateTime.Now;
                    CachedRequest group;
                    if (!_cachedRequests.TryGetValue(requestSymbol, out group))
                    {
                        group = new CachedRequest();
                        group.Key = requestSymbol;
                        group.Requests[request] = _processor.ProcessMessage(request, requestor);
                        _cachedRequests.GetOrAdd(requestSymbol, group);
                        // The request's time is stored only if none exists, and the out parameter
                        // overwrites lastExecuted here.
                        if (!_cachedRequestTimings.TryGetValue(request, out lastExecuted))
                        {
                            _cachedRequestTimings.GetOrAdd(request, DateTime.Now);
                        }

                    }
                    else
                    {
                        if(!group.Requests.Keys.Contains(request))
                        {
                            // The stored group is not edited. A clone receives the new answer and
                            // then replaces the group under the same symbol.
                            CachedRequest newCachedRequest = (CachedRequest)group.Clone();
                            newCachedRequest.Requests[request] = _processor.ProcessMessage(request,requestor);
                            group = _cachedRequests.AddOrUpdate(requestSymbol, newCachedRequest, (k, oldval) => newCachedRequest);
                            _cachedRequestTimings.AddOrUpdate(request, lastExecuted,(a,b)=>lastExecuted);
                        }
                    }

                    // This call adds a time only when none is stored, so a cache hit does not move
                    // an existing time forward.
                    _cachedRequestTimings.GetOrAdd(request, DateTime.Now);
                    return  group.Requests[request];
                }
            }
            return _processor.ProcessMessage(request,requestor);
        }

        #region CachedMethods
        private bool CacheIsEnabled
        {
            get
            {
                return _cacheDuration > 0 && _cache != null;
            }
        }

        private volatile bool _isUpdating = false;
        private ConcurrentDictionary<string, CachedRequest> _cachedRequests = new ConcurrentDictionary<string, CachedRequest>();
        private ConcurrentDictionary<string, DateTime> _cachedRequestTimings = new ConcurrentDictionary<string, DateTime>();

        /// <summary>
        /// This is the time, in milliseconds, that a request stays cached after its recorded time.
        /// </summary>
        private int _cacheMaxDurationWithoutActivity = 60000;

        /// <summary>
        /// CacheIsEnabled reads fields that this class never changes after construction, so the
        /// loop keeps refreshing every duration milliseconds.
        /// </summary>
        private void Do_UpdateCache(int duration)
        {
            while (CacheIsEnabled)
            {
                RefreshCache();
                Thread.Yield();
                Thread.Sleep(duration);
            }
        }

        private void RefreshCache()
        {
            // The flag makes an overlapping call return at once instead of rebuilding the groups
            // twice.
            if (_isUpdating)
                return; 
            _isUpdating = true;
            var groups = _cachedRequests.Keys;
            DateTime lastTimed = DateTime.Now;
            foreach (string s in groups)
            {
                CachedRequest group = _cachedRequests[s];
                CachedRequest newCachedRequest = new CachedRequest();
                newCachedRequest.Key = s;
                foreach (string req in group.Requests.Keys)
                {
                    // A request with no recorded time is neither processed again nor carried into
                    // the new group.
                    if (_cachedRequestTimings.TryGetValue(req, out lastTimed))
                    {
                        // For example, a request timed at 10:00:00 is reprocessed by a refresh at
                        // 10:00:59. At 10:01:01 it is dropped and its time is removed.
                        if (DateTime.Now <= lastTimed.AddMilliseconds(_cacheMaxDurationWithoutActivity))
                        {
                            // A refresh has no client, so it passes an empty requestor.
                            newCachedRequest.Requests[req] = _processor.ProcessMessage(req,"");
                        }
                        else
                        {
                            _cachedRequestTimings.TryRemove(req, out lastTimed);
                        }
                    }
                }
                // A group with no live requests left is removed entirely instead of being stored
                // empty.
                if (newCachedRequest.Requests.Keys.Any())
                {
                    _cachedRequests.AddOrUpdate(s, newCachedRequest, (a, b) => newCachedRequest);
                }
                else
                {
                    CachedRequest removedGroup;
                    _cachedRequests.TryRemove(s, out removedGroup);
                }
            }
            _isUpdating = false;
        }

        private string GetSymbol(string request)
        {
            // For "quote?symbol=ABC&x=1", the text after '?' is "symbol=ABC&x=1" and the result is
            // "ABC". With several '?', the later pieces are joined with nothing between them, so
            // "a?b?c" gives "bc".
            var subpart = string.Join(string.Empty, request.Split('?').Skip(1));
            var nvc = HttpUtility.ParseQueryString(subpart);

            // The keys are checked in order: symbol first, then security_symbols, then group_code.
            if (nvc.AllKeys.Contains("symbol"))
            {
                return nvc.Get("symbol");
            }
            else if (nvc.AllKeys.Contains("security_symbols"))
            {
                return nvc.Get("security_symbols");
            }
            else if (nvc.AllKeys.Contains("group_code"))
            {
                return nvc.Get("group_code");
            }
            else
                return string.Empty;
        }

        #endregion

        /// <summary>
        /// REQUEST PROCESSOR
        /// </summary>
        private ITcpServerTaskProcessor _processor;


        // caching
        MemoryCache _cache;
        static Thread _cacheUpdateThread;

        int _cacheDuration;


    }


}
