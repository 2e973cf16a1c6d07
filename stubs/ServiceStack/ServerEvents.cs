// Stand-in for ServiceStack's server events (not served on NuGet here): GET /event-stream?channels=a,b
// keeps a text/event-stream open and delivers each message sent to those channels as
// "data: {selector} {json}".
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using ServiceStack.Text;
using ServiceStack.Web;

namespace ServiceStack
{
    /// <summary>
    /// Mimics ServiceStack server events in memory: each /event-stream request subscribes to its
    /// channels and writes queued frames until idle, while NotifyChannel queues one numbered frame
    /// per matching subscription.
    /// </summary>
    public interface IServerEvents
    {
        void NotifyChannel(string channelName, string selector, object message);
    }

    public static class ServerEventsExtensions
    {
        /// <summary>Sends the message to the channel with the selector cmd.{message type}.</summary>
        public static void NotifyChannel(this IServerEvents server, string channelName, object message)
        {
            server.NotifyChannel(channelName, "cmd." + message.GetType().Name, message);
        }
    }

    /// <summary>The subscriptions of this process's event-stream clients.</summary>
    public class MemoryServerEvents : IServerEvents
    {
        readonly ConcurrentDictionary<Subscription, bool> subscriptions = new ConcurrentDictionary<Subscription, bool>();
        long nextId;

        internal class Subscription
        {
            public string[] Channels;
            public BlockingCollection<string> Messages = new BlockingCollection<string>();
        }

        internal Subscription Subscribe(string[] channels)
        {
            var subscription = new Subscription { Channels = channels };
            subscriptions[subscription] = true;
            return subscription;
        }

        internal void Unsubscribe(Subscription subscription)
        {
            bool removed;
            subscriptions.TryRemove(subscription, out removed);
        }

        public void NotifyChannel(string channelName, string selector, object message)
        {
            string frame = "id: " + Interlocked.Increment(ref nextId) + "\ndata: " + selector + " " + JsonSerializer.SerializeToString(message, message.GetType()) + "\n\n";
            foreach (var subscription in subscriptions.Keys.Where(s => s.Channels.Contains(channelName)))
                subscription.Messages.Add(frame);
        }
    }

    /// <summary>Registers IServerEvents and the /event-stream endpoint.</summary>
    public class ServerEventsFeature : IPlugin
    {
        public ServerEventsFeature()
        {
            // Unlike ServiceStack, which sends periodic heartbeats, this stub sends none, so a
            // stream closes after this long without a message.
            IdleTimeout = TimeSpan.FromMinutes(5);
        }

        /// <summary>How long a stream with no message stays open.</summary>
        public TimeSpan IdleTimeout { get; set; }

        public void Register(IAppHost appHost)
        {
            var events = new MemoryServerEvents();
            appHost.Container.Register<IServerEvents>(events);
            appHost.RegisterHandler("/event-stream", (req, res) =>
            {
                var listener = (ListenerResponse)res;
                var subscription = events.Subscribe((req.QueryString["channels"] ?? req.QueryString["channel"] ?? "").Split(','));
                try
                {
                    listener.Http.ContentType = "text/event-stream";
                    listener.Http.SendChunked = true;
                    var stream = listener.Http.OutputStream;
                    var connected = Encoding.UTF8.GetBytes("data: cmd.onConnect {}\n\n");
                    stream.Write(connected, 0, connected.Length);
                    stream.Flush();
                    string frame;
                    while (subscription.Messages.TryTake(out frame, IdleTimeout))
                    {
                        var bytes = Encoding.UTF8.GetBytes(frame);
                        stream.Write(bytes, 0, bytes.Length);
                        stream.Flush();
                    }
                }
                catch (Exception) { }
                finally
                {
                    events.Unsubscribe(subscription);
                    listener.Close();
                }
                return null;
            });
        }
    }
}
