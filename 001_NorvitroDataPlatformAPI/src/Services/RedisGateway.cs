/*
 * Moves records of any type between the SQL database and Redis, and serves single-item Redis
 * lookups. FromSql copies every row of a type into Redis hashes. ToSql reads the ids recorded in
 * the type's 'ids:' set back out of Redis and saves those items to SQL in batches. Both bulk
 * copies return elapsed milliseconds and ignore the flag. The per-item methods check the cached
 * 'redis:enabled' flag first and answer with a default value when it is off.
 */
using Norvitro.DataPlatform.API.Types;
using ServiceStack;
using ServiceStack.OrmLite;
using ServiceStack.Redis;
using ServiceStack.Redis.Generic;
using ServiceStack.Text;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Norvitro.DataPlatform.API.Services
{
    /// <summary>
    /// Test Redis gateway DTO
    /// </summary>
    [Route("/api/redis/test")]
    public class TestRedisGateway : IReturnVoid
    {

    }

    /// <summary>
    /// Norvitro Datalogs Reader API RedisGateway
    /// </summary>
    /// <seealso cref="Norvitro.DataPlatform.API.Services.TorrozaService" />
    public class RedisGateway : TorrozaService
    {
        /// <summary>
        /// Gets or sets a value indicating whether this instance is enabled.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsEnabled
        {
            get
            {
                // The flag is stored in the cache rather than in a field, so it outlives this
                // service instance, and an unset key reads as false, which turns the lookups below
                // off.
                return Cache.Get<bool>("redis:enabled");
            }
            set
            {
                Cache.Set<bool>("redis:enabled", value);
            }
        }

        /// <summary>
        /// Empty Redis DB and copy submitted List of <typeparamref name="T"/> to Redis.
        /// </summary>
        /// <typeparam name="T">API Types (Log/Type)</typeparam>
        /// <returns></returns>
        public long FromSql<T>()
        {
            var sw = Stopwatch.StartNew();

            // These settings apply only inside this block: null members are left out, names are
            // kept as declared, dates use ISO 8601 and no type information is written.
            using (var scope = JsConfig.BeginScope())
            {
                scope.IncludeNullValues = false;
                scope.EmitCamelCaseNames = false;
                scope.DateHandler = DateHandler.ISO8601;
                scope.TryToParsePrimitiveTypeValues = true;
                scope.ExcludeTypeInfo = true;
                scope.TimeSpanHandler = TimeSpanHandler.StandardFormat;

                // Loads the whole table into memory before anything is written to Redis.
                var items = Db.Select<T>();

                // Disposing the client at the end of the block releases it after the last item is
                // stored.
                using (var client = Redis)
                {
                    foreach (var item in items)
                    {
                        // Each item is written as a hash of its property values.
                        client.StoreAsHash(item);
                    }
                }
            }

            sw.Stop();
            return sw.ElapsedMilliseconds;
        }

        /// <summary>
        /// Takes all <typeparamref name="T"/> items in Redis cache and saves them to MSSQL.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="MaxItemsPerSave">The maximum items per save.</param>
        /// <returns></returns>
        public long ToSql<T>(int MaxItemsPerSave = 250)
        {
            var sw = Stopwatch.StartNew();

            try
            {
                using (var scope = JsConfig.BeginScope())
                {
                    scope.IncludeNullValues = false;
                    scope.EmitCamelCaseNames = false;
                    scope.DateHandler = DateHandler.ISO8601;
                    scope.TryToParsePrimitiveTypeValues = true;
                    scope.ExcludeTypeInfo = true;
                    scope.TimeSpanHandler = TimeSpanHandler.StandardFormat;


                    var toSave = new List<T>();

                    using (var client = Redis)
                    {
                        IRedisTypedClient<T> typeCatalog = client.As<T>();


                        string typeName = typeof(T).Name;
                        int count = 0;

                        // Each member of this set is an item id, which is fetched with GetFromHash
                        // and queued for saving.
                        var allKeys = client.GetAllItemsFromSet("ids:" + typeName);
                        foreach (var key in allKeys)
                        {
                            toSave.Add(client.GetFromHash<T>(key));
                            count++;

                            // With the default of 250, 600 ids are saved as 250, then 250, and
                            // then the final 100 below.
                            if (count >= MaxItemsPerSave)
                            {
                                Db.SaveAll<T>(toSave);
                                toSave.Clear();
                                count = 0;
                            }
                        }

                        // Saves the remainder; with no ids at all, nothing is written.
                        if (toSave.Count > 0)
                        {
                            Db.SaveAll<T>(toSave);
                        }

                    }
                }
            }
            catch (Exception)
            {
                // Rethrown unchanged, so callers see the original error and no timing is returned.
                throw;
            }


            sw.Stop();
            return sw.ElapsedMilliseconds;
        }

        /// <summary>
        /// Determines whether item id exists for type
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="id">The item identifier.</param>
        /// <returns>
        ///   <c>true</c> if the specified item identifier has item; otherwise, <c>false</c>.
        /// </returns>
        public bool HasItem<T>(string id)
        {
            // When disabled there is no lookup, and false is reported even if the id is stored.
            if (!IsEnabled) return false;

            // Checks membership in the same 'ids:' set that ToSql walks.
            return Redis.SetContainsItem("ids:" + typeof(T).Name, id);
        }

        /// <summary>
        /// Gets object in cache for type and Id.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="id">The item identifier.</param>
        /// <returns></returns>
        public T GetItem<T>(string id)
        {
            if (!IsEnabled) return default(T);

            return Redis.GetFromHash<T>(id);
        }

        /// <summary>
        /// Gets item field from cache with Id as a parameter.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="id">The item identifier.</param>
        /// <param name="field">The field.</param>
        /// <returns></returns>
        public string GetItemField<T>(string id, string field)
        {
            if (!IsEnabled) return string.Empty;

            // Builds the hash key directly from 'urn:', the lower-case type name, ':' and the id,
            // then reads one field; a Person with id 7 reads hash 'urn:person:7'.
            return Redis.GetValueFromHash("urn:" + typeof(T).Name.ToLowerInvariant() + ":" + id, field);
        }

        /// <summary>
        /// Puts the item in cache.
        /// </summary>
        /// <typeparam name="T">API Types</typeparam>
        /// <param name="item">The item.</param>
        public void PutItem<T>(T item)
        {
            if (IsEnabled)
            {
                // When disabled, the item is silently not stored.
                Redis.StoreAsHash<T>(item);
            }
        }

        public void Any(TestRedisGateway request )
        {
            
        }

    }
}
