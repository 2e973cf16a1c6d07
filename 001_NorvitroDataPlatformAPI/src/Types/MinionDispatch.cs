/*
 * Fans messages out to the subscribers of a channel kept in Redis. Callers put requests into a
 * synchronized in-memory queue through DispatchId or Dispatch. A worker thread started by Init
 * takes them one at a time and writes them with a single shared Redis client. The subscribers of a
 * channel are the members of the set "minions:{channel}", and each subscriber has its own list
 * "minions:{channel}:{subscriber}". RedisClientsManager must be set before Init; without it no
 * client is obtained, and queued requests are dequeued and dropped.
 */
using System;
using System.Collections.Generic;

using ServiceStack;
using System.Threading;

using ServiceStack.Logging;
using ServiceStack.Redis;

using System.Collections;


namespace Norvitro.DataPlatform.API.Types
{
    public class MinionDispatcher : IDisposable
    {
        private IRedisClient redis = null;
        private ManualResetEvent exitthread = new ManualResetEvent(false);

        /// <summary>
        /// 1000 is the initial capacity, not a limit, so the queue grows as needed. Enqueue goes
        /// through the synchronized wrapper, while the worker also locks SyncRoot.
        /// </summary>
        private Queue queue = Queue.Synchronized(new Queue(1000));
        public CancellationTokenSource cancelSource = new CancellationTokenSource();
        public  IRedisClientsManager RedisClientsManager {get;set;}
        /// <summary>
        /// Expiry used by the Dispatch overloads that take none. It applies to the stored message
        /// entry, not to the ids in subscriber lists.
        /// </summary>
        public TimeSpan TaskExpiry { get; set; }

        public MinionDispatcher()
        {
            TaskExpiry = TimeSpan.FromMilliseconds(10000); //10 seconds
        }

        /// <summary>
        /// Blocks the caller until a client is obtained or the count runs out. cnt rises only when
        /// GetClient throws, so with the default 20 there are at most 19 failed attempts, 100 ms
        /// apart, about 1.9 s in all. With no manager it returns at once and leaves redis null.
        /// </summary>
        private bool ReconnectRedis(int maxattemps = 20)
        {
            if (RedisClientsManager == null)
            {
                return false;
            }
            int cnt = 1;
            while (redis == null && cnt < maxattemps)
            {
                try
                {
                    redis = RedisClientsManager.GetClient();
                }
                catch (Exception ex)
                {
                    LogManager.GetLogger(GetType()).WarnFormat("warning initializing MinionDispatcher RedisClient (attempt {0}) {1}", cnt++, ex.Message);
                    Thread.Sleep(100);
                }

            }
            return redis == null;
        }

        /// <summary>
        /// Starts the worker thread; it stops when cancelSource is cancelled, which Dispose does.
        /// </summary>
        public bool Init()
        {
            // Connects on the caller's thread first; the result is not checked because the loop
            // tries again whenever redis is null. The thread created below is a foreground thread,
            // so it keeps the process running until cancelSource is cancelled.
            ReconnectRedis();
            new Thread(() => {
                bool doRun = true;
                while (doRun)
                {
                    if( cancelSource.IsCancellationRequested)
                    {
                        doRun = false;
                        return;
                    }
                    MinionDispatchRequest request=null;
                    // Count and Dequeue run under SyncRoot as one step, so the count cannot change
                    // between them.
                    lock(queue.SyncRoot){
                        if(queue.Count > 0)
                        {
                            request = (MinionDispatchRequest)queue.Dequeue();
                        }
                    }
                    if (request != null)
                    {
                        if (redis == null) ReconnectRedis();
                        if (redis != null)
                        {
                            try
                            {
                                var minionlist = redis.GetAllItemsFromSet("minions:{0}".Fmt(request.channel));
                                // A channel with no subscribers leaves the request unwritten, so
                                // no id is taken and no message is stored.
                                if (minionlist != null && minionlist.Count > 0)
                                {
                                    // For id-only requests the data itself goes into each
                                    // subscriber list. Otherwise the counter
                                    // "minions:{channel}:nextid" is incremented (the first message
                                    // gets "1"), and the data is stored under
                                    // "minions:{channel}:msgs:{id}". That entry takes expires as
                                    // its time-to-live unless expires is InfiniteTimeSpan, and
                                    // only the id is pushed to each list.
                                    if (request.idOnly)
                                    {
                                        foreach (var minionId in minionlist)
                                        {
                                            var queueId = "minions:{0}:{1}".Fmt(request.channel, minionId);
                                            // An id is pushed only to lists that don't already
                                            // contain it, so two DispatchId calls with the same id
                                            // leave one copy per subscriber while it remains in
                                            // that list.
                                            if (redis.Lists[queueId] == null || (redis.Lists[queueId] != null
                                                                                 && !redis.Lists[queueId].Contains(request.data)))
                                                redis.PushItemToList(queueId, request.data);
                                        }
                                    }
                                    else
                                    {
                                        
                                        //Set id
                                        var id = redis.Increment("minions:{0}:nextid".Fmt(request.channel), 1).ToString();
                                        //store msg
                                        if (request.expires == Timeout.InfiniteTimeSpan)
                                            redis.SetEntry("minions:{0}:msgs:{1}".Fmt(request.channel, id), request.data);
                                        else
                                            redis.SetEntry("minions:{0}:msgs:{1}".Fmt(request.channel, id), request.data, request.expires);
                                        //Get minion listeners
                                        foreach (var minion in minionlist)
                                        {
                                            //Push id to listeners
                                            var queueId = "minions:{0}:{1}".Fmt(request.channel, minion);
                                            redis.PushItemToList(queueId, id);                                            
                                        }
                                    }
                                }
                                minionlist = null;
                            }
                            catch(Exception ex) {
                                // The error is logged and the client dropped, so the next request
                                // connects again; this request is not retried.
                                LogManager.GetLogger(GetType()).Error("error dispatching " + request, ex);
                                redis.Dispose();
                                redis = null;
                            }
                        }
                    }
                    // The yield and the 1 ms sleep keep the loop from spinning a core while the
                    // queue is empty. They also limit the worker to one request per pass.
                    Thread.Yield();
                    Thread.Sleep(1);
                }
            }).Start();
            return true;
        }

        public void Dispose()
        {
            // The worker sees the cancellation at the top of its next pass, and requests still
            // queued then are not sent.
            cancelSource.Cancel();
            if(redis!=null)redis.Dispose();
        }

        #region Helpers

        public void DispatchId(string channel, string id)
        {
            // HasValue rejects a null or empty id, as IsNullOrEmpty does for the channel; such
            // calls are dropped without notice.
            if (string.IsNullOrEmpty(channel) || !id.HasValue()) return;
            queue.Enqueue(new MinionDispatchRequest() { idOnly = true, channel = channel, data = id, expires = Timeout.InfiniteTimeSpan}); 
        }
        public void Dispatch(string channel, object data)
        {
            Dispatch(channel, data, TaskExpiry);
        }

        public void Dispatch(string channel, string data)
        {
            Dispatch(channel, data, TaskExpiry);
        }

        public void Dispatch(string channel, object data,TimeSpan customExpiry)
        {
            // Serializes the object to JSON text and queues that text through the string overload.
            Dispatch(channel, data.ToJson(), customExpiry);
        }

        public void Dispatch(string channel, string data,TimeSpan customExpiry)
        {
            // An empty data string is still queued; only null data is dropped.
            if (string.IsNullOrEmpty(channel) || data == null) return;
            queue.Enqueue(new MinionDispatchRequest() { channel = channel, data = data, expires = customExpiry});                      

        }

        /// <summary>
        /// Reads the subscriber ids of the set "minions:{channel}" that the dispatcher uses, and
        /// needs a connected client.
        /// </summary>
        public List<string> GetMinions(string channel)
        {
            List<string> ret = new List<string>();
            var m = redis.GetAllItemsFromSet("minions:{0}".Fmt(channel));
            if (m != null && m.Count > 0)
            {
                foreach (var s in m)
                {
                    ret.Add(s);
                }
            }
            return ret;
        }

        /// <summary>
        /// Counts requests the worker has not yet taken.
        /// </summary>
        public int GetQueueCount()
        {
            return queue.Count;
        }

        #endregion
    }


    public class MinionDispatchRequest
    {
        public bool idOnly { get; set; }
        public string channel { get; set; }
        public string data { get; set; }
        public TimeSpan expires { get; set; }
        public override string ToString()
        {
            return "MinionDispatchRequest {{ channel:{0},data:{1},idOnly:{2} }}".Fmt(channel, data, idOnly);
        }

    }
}
