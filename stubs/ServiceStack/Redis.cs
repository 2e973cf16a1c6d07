// Stand-in for ServiceStack.Redis (not served on NuGet here): the client manager and clients hand
// on to StackExchange.Redis, talking to a real redis-server. Entities are kept as JSON strings or
// hashes under urn:{type}:{id}, with their ids in the set ids:{Type}.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ServiceStack.Redis.Generic;
using ServiceStack.Text;
using StackExchange.Redis;

namespace ServiceStack.Redis
{
    /// <summary>
    /// Mimics the ServiceStack.Redis client API over StackExchange.Redis: a manager hands out
    /// clients that share one multiplexer per host, and the clients, typed clients and named lists
    /// and sets issue the matching Redis commands, keeping entities as JSON strings or hashes under
    /// urn keys with their ids in an ids:{Type} set.
    /// </summary>
    public enum RedisKeyType
    {
        None,
        String,
        List,
        Set,
        SortedSet,
        Hash
    }

    public interface IRedisList : IRedisList<string> { }
    public interface IRedisSet : IRedisSet<string> { }

    public interface IRedisList<T> : IEnumerable<T>
    {
        void Add(T item);
        bool Contains(T item);
    }

    public interface IRedisSet<T> : IEnumerable<T>
    {
        void Add(T item);
        bool Contains(T item);
    }

    /// <summary>Named lists or sets of a client: client.Lists["key"].</summary>
    public interface IHasNamed<T>
    {
        T this[string listId] { get; }
    }

    public interface IRedisClient : IDisposable
    {
        IHasNamed<IRedisList> Lists { get; }
        IHasNamed<IRedisSet> Sets { get; }
        long PublishMessage(string toChannel, string message);
        IRedisTypedClient<T> As<T>();
        bool ContainsKey(string key);
        RedisKeyType GetEntryType(string key);
        void SetEntry(string key, string value);
        void SetEntry(string key, string value, TimeSpan expireIn);
        long Increment(string key, uint amount);
        bool SetEntryInHash(string hashId, string key, string value);
        void SetRangeInHash(string hashId, IEnumerable<KeyValuePair<string, string>> keyValuePairs);
        string GetValueFromHash(string hashId, string key);
        HashSet<string> GetAllItemsFromSet(string setId);
        bool SetContainsItem(string setId, string item);
        void AddItemToList(string listId, string value);
        void PushItemToList(string listId, string value);
        void StoreAsHash<T>(T entity);
        T GetFromHash<T>(object id);
        T GetById<T>(object id);
        void DeleteById<T>(object id);
    }

    public interface IRedisClientsManager : IDisposable
    {
        IRedisClient GetClient();
    }

    /// <summary>Hands out clients over one shared connection to the given host ("host:port").</summary>
    public class PooledRedisClientManager : IRedisClientsManager
    {
        /// <summary>
        /// The multiplexer cache is static and keyed by host, so every manager in the process for
        /// the same host shares one connection and each GetClient call wraps it in a new client,
        /// unlike ServiceStack, where each PooledRedisClientManager keeps its own pool of clients.
        /// </summary>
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

        /// <summary>
        /// Disposing does nothing in this stub, unlike ServiceStack, whose pooled manager disposes
        /// its clients; the shared connection stays open.
        /// </summary>
        public void Dispose() { }
    }

    public class RedisClient : IRedisClient
    {
        public RedisClient(ConnectionMultiplexer connection)
        {
            Connection = connection;
            Lists = new Named<IRedisList>(id => new RedisStringList(Database, id));
            Sets = new Named<IRedisSet>(id => new RedisStringSet(Database, id));
        }

        internal ConnectionMultiplexer Connection { get; private set; }
        internal IDatabase Database { get { return Connection.GetDatabase(); } }

        public IHasNamed<IRedisList> Lists { get; private set; }
        public IHasNamed<IRedisSet> Sets { get; private set; }

        /// <summary>Answers the number of subscribers that received the message.</summary>
        public long PublishMessage(string toChannel, string message)
        {
            return Connection.GetSubscriber().Publish(RedisChannel.Literal(toChannel), message);
        }

        public IRedisTypedClient<T> As<T>()
        {
            return new RedisTypedClient<T>(this);
        }

        public bool ContainsKey(string key)
        {
            return Database.KeyExists(key);
        }

        public RedisKeyType GetEntryType(string key)
        {
            switch (Database.KeyType(key))
            {
                case StackExchange.Redis.RedisType.String: return RedisKeyType.String;
                case StackExchange.Redis.RedisType.List: return RedisKeyType.List;
                case StackExchange.Redis.RedisType.Set: return RedisKeyType.Set;
                case StackExchange.Redis.RedisType.SortedSet: return RedisKeyType.SortedSet;
                case StackExchange.Redis.RedisType.Hash: return RedisKeyType.Hash;
                default: return RedisKeyType.None;
            }
        }

        public void SetEntry(string key, string value)
        {
            Database.StringSet(key, value);
        }

        public void SetEntry(string key, string value, TimeSpan expireIn)
        {
            Database.StringSet(key, value, expireIn);
        }

        public long Increment(string key, uint amount)
        {
            return Database.StringIncrement(key, amount);
        }

        /// <summary>True when the field is new.</summary>
        public bool SetEntryInHash(string hashId, string key, string value)
        {
            return Database.HashSet(hashId, key, value);
        }

        public void SetRangeInHash(string hashId, IEnumerable<KeyValuePair<string, string>> keyValuePairs)
        {
            Database.HashSet(hashId, keyValuePairs.Select(kv => new HashEntry(kv.Key, kv.Value)).ToArray());
        }

        public string GetValueFromHash(string hashId, string key)
        {
            return Database.HashGet(hashId, key);
        }

        public HashSet<string> GetAllItemsFromSet(string setId)
        {
            return new HashSet<string>(Database.SetMembers(setId).Select(v => (string)v));
        }

        public bool SetContainsItem(string setId, string item)
        {
            return Database.SetContains(setId, item);
        }

        public void AddItemToList(string listId, string value)
        {
            Database.ListRightPush(listId, value);
        }

        public void PushItemToList(string listId, string value)
        {
            Database.ListRightPush(listId, value);
        }

        /// <summary>The entity's fields as a hash at its urn (string values, others as JSON); its id joins ids:{Type}.</summary>
        public void StoreAsHash<T>(T entity)
        {
            var id = entity.GetId();
            var fields = JsonSerializer.DeserializeFromString<Dictionary<string, string>>(JsonSerializer.SerializeToString(entity));
            SetRangeInHash(IdUtils.CreateUrn<T>(id), fields.Where(kv => kv.Value != null));
            Database.SetAdd("ids:" + typeof(T).Name, id.ToString());
        }

        public T GetFromHash<T>(object id)
        {
            var entries = Database.HashGetAll(IdUtils.CreateUrn<T>(id));
            if (entries.Length == 0)
                return default(T);
            var json = JsonSerializer.SerializeToString(entries.ToDictionary(e => (string)e.Name, e => (string)e.Value));
            return JsonSerializer.DeserializeFromString<T>(json);
        }

        public T GetById<T>(object id)
        {
            var value = Database.StringGet(IdUtils.CreateUrn<T>(id));
            return value.HasValue ? JsonSerializer.DeserializeFromString<T>(value) : default(T);
        }

        public void DeleteById<T>(object id)
        {
            Database.KeyDelete(IdUtils.CreateUrn<T>(id));
            Database.SetRemove("ids:" + typeof(T).Name, id.ToString());
        }

        /// <summary>
        /// Disposing does nothing in this stub, unlike ServiceStack, where it closes the client's
        /// connection or returns the client to its pool.
        /// </summary>
        public void Dispose() { }

        class Named<T> : IHasNamed<T>
        {
            readonly Func<string, T> create;
            public Named(Func<string, T> create) { this.create = create; }
            public T this[string listId] { get { return create(listId); } }
        }
    }

    /// <summary>A Redis list of JSON items (strings as they are).</summary>
    class RedisList<T> : IRedisList<T>
    {
        readonly IDatabase db;
        readonly string id;

        public RedisList(IDatabase db, string id)
        {
            this.db = db;
            this.id = id;
        }

        public void Add(T item) { db.ListRightPush(id, RedisValues.To(item)); }
        public bool Contains(T item) { return db.ListRange(id).Any(v => v == RedisValues.To(item)); }
        public IEnumerator<T> GetEnumerator() { return db.ListRange(id).Select(RedisValues.From<T>).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    class RedisSet<T> : IRedisSet<T>
    {
        readonly IDatabase db;
        readonly string id;

        public RedisSet(IDatabase db, string id)
        {
            this.db = db;
            this.id = id;
        }

        public void Add(T item) { db.SetAdd(id, RedisValues.To(item)); }
        public bool Contains(T item) { return db.SetContains(id, RedisValues.To(item)); }
        public IEnumerator<T> GetEnumerator() { return db.SetMembers(id).Select(RedisValues.From<T>).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    class RedisStringList : RedisList<string>, IRedisList
    {
        public RedisStringList(IDatabase db, string id) : base(db, id) { }
    }

    class RedisStringSet : RedisSet<string>, IRedisSet
    {
        public RedisStringSet(IDatabase db, string id) : base(db, id) { }
    }

    static class RedisValues
    {
        public static RedisValue To<T>(T item)
        {
            return item is string ? (string)(object)item : JsonSerializer.SerializeToString(item);
        }

        public static T From<T>(RedisValue value)
        {
            return typeof(T) == typeof(string) ? (T)(object)(string)value : JsonSerializer.DeserializeFromString<T>(value);
        }
    }

    /// <summary>The id of an entity: its Id member, else its first public property or field.</summary>
    public static class IdUtils
    {
        public static object GetId<T>(this T entity)
        {
            var members = entity.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance).Where(m => m is PropertyInfo || m is FieldInfo).ToList();
            var member = members.FirstOrDefault(m => m.Name == "Id") ?? members.First();
            return member is PropertyInfo ? ((PropertyInfo)member).GetValue(entity) : ((FieldInfo)member).GetValue(entity);
        }

        /// <summary>The entity's urn, e.g. urn:quote:5 for a Quote with Id 5.</summary>
        public static string ToUrn<T>(this T entity)
        {
            return "urn:" + entity.GetType().Name.ToLowerInvariant() + ":" + entity.GetId();
        }

        public static string CreateUrn<T>(object id)
        {
            return "urn:" + typeof(T).Name.ToLowerInvariant() + ":" + id;
        }
    }
}

namespace ServiceStack.Redis.Generic
{
    public interface IRedisTypedClient<T>
    {
        IHasNamed<IRedisList<T>> Lists { get; }
        T Store(T entity);
        IList<T> GetAll();
    }

    /// <summary>Entities as JSON under urn:type:id, with their ids in the set ids:Type.</summary>
    public class RedisTypedClient<T> : IRedisTypedClient<T>
    {
        readonly RedisClient client;
        readonly string idsKey = "ids:" + typeof(T).Name;

        public RedisTypedClient(RedisClient client)
        {
            this.client = client;
        }

        public IHasNamed<IRedisList<T>> Lists { get { return new NamedLists(client); } }

        public T Store(T entity)
        {
            var id = entity.GetId();
            client.Database.StringSet(IdUtils.CreateUrn<T>(id), JsonSerializer.SerializeToString(entity));
            client.Database.SetAdd(idsKey, id.ToString());
            return entity;
        }

        public IList<T> GetAll()
        {
            var keys = client.Database.SetMembers(idsKey).Select(id => (RedisKey)IdUtils.CreateUrn<T>(id)).ToArray();
            return client.Database.StringGet(keys).Where(v => v.HasValue).Select(v => JsonSerializer.DeserializeFromString<T>(v)).ToList();
        }

        class NamedLists : IHasNamed<IRedisList<T>>
        {
            readonly RedisClient client;
            public NamedLists(RedisClient client) { this.client = client; }
            public IRedisList<T> this[string listId] { get { return new RedisList<T>(client.Database, listId); } }
        }
    }
}
