// Stand-in for ServiceStack's server events (not served on NuGet here): messages sent to the
// clients subscribed to a channel.
namespace ServiceStack
{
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
}
