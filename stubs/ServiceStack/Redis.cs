// Stand-in for ServiceStack.Redis (not served on NuGet here): the client manager and clients hand
// on to StackExchange.Redis, talking to a real redis-server.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ServiceStack.Redis.Generic;
using ServiceStack.Text;
using StackExchange.Redis;

namespace ServiceStack.Redis
{
    public interface IRedisClient : IDisposable
    {
        long PublishMessage(string toChannel, string message);
        IRedisTypedClient<T> As<T>();
    }

    public interface IRedisClientsManager : IDisposable
    {
        IRedisClient GetClient();
    }

    /// <summary>Hands out clients over one shared connection to the given host ("host:port").</summary>
    public class PooledRedisClientManager : IRedisClientsManager
    {
        static readonly ConcurrentDictionary<string, Lazy<ConnectionMultiplexer>> Connections = new ConcurrentDictionary<string, Lazy<ConnectionMultiplexer>>();
        readonly string host;

        public PooledRedisClientManager(params string[] readWriteHosts)
        {
            host = readWriteHosts.Length > 0 ? readWriteHosts[0] : "localhost:6379";
        }

        public IRedisClient GetClient()
        {
            var connection = Connections.GetOrAdd(host, h => new Lazy<ConnectionMultiplexer>(() => ConnectionMultiplexer.Connect(h + ",abortConnect=false,connectTimeout=2000,syncTimeout=2000")));
            return new RedisClient(connection.Value);
        }

        public void Dispose() { }
    }

    public class RedisClient : IRedisClient
    {
        public RedisClient(ConnectionMultiplexer connection)
        {
            Connection = connection;
        }

        internal ConnectionMultiplexer Connection { get; private set; }
        internal IDatabase Database { get { return Connection.GetDatabase(); } }

        /// <summary>Answers the number of subscribers that received the message.</summary>
        public long PublishMessage(string toChannel, string message)
        {
            return Connection.GetSubscriber().Publish(RedisChannel.Literal(toChannel), message);
        }

        public IRedisTypedClient<T> As<T>()
        {
            return new RedisTypedClient<T>(this);
        }

        public void Dispose() { }
    }

    /// <summary>The id of an entity: its Id member, else its first public property or field.</summary>
    public static class IdUtils
    {
        public static object GetId<T>(this T entity)
        {
            var members = typeof(T).GetMembers(BindingFlags.Public | BindingFlags.Instance).Where(m => m is PropertyInfo || m is FieldInfo).ToList();
            var member = members.FirstOrDefault(m => m.Name == "Id") ?? members.First();
            return member is PropertyInfo ? ((PropertyInfo)member).GetValue(entity) : ((FieldInfo)member).GetValue(entity);
        }

        public static string ToUrn<T>(object id)
        {
            return "urn:" + typeof(T).Name.ToLowerInvariant() + ":" + id;
        }
    }
}

namespace ServiceStack.Redis.Generic
{
    public interface IRedisTypedClient<T>
    {
        T Store(T entity);
        IList<T> GetAll();
    }

    /// <summary>Entities as JSON under urn:type:id, with their ids in the set ids:type.</summary>
    public class RedisTypedClient<T> : IRedisTypedClient<T>
    {
        readonly RedisClient client;
        readonly string idsKey = "ids:" + typeof(T).Name;

        public RedisTypedClient(RedisClient client)
        {
            this.client = client;
        }

        public T Store(T entity)
        {
            var id = entity.GetId();
            client.Database.StringSet(IdUtils.ToUrn<T>(id), JsonSerializer.SerializeToString(entity));
            client.Database.SetAdd(idsKey, id.ToString());
            return entity;
        }

        public IList<T> GetAll()
        {
            var keys = client.Database.SetMembers(idsKey).Select(id => (RedisKey)IdUtils.ToUrn<T>(id)).ToArray();
            return client.Database.StringGet(keys).Where(v => v.HasValue).Select(v => JsonSerializer.DeserializeFromString<T>(v)).ToList();
        }
    }
}
