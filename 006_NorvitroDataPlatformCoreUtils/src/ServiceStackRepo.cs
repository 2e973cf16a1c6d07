/*
 * Provides a SQL Server connection that opens lazily and recovers when broken or closed, and
 * publishes messages to Redis channels. The Db getter creates its factory from ConnectionString on
 * first use, so ConnectionString must be set before Db is first read. Dispose releases that
 * connection. PublishTrigger turns objects into JSON and sends them through a pooled client to the
 * channel named by prefix, root and channel.
 */
using ServiceStack;
using ServiceStack.Data;
using ServiceStack.Logging;
using ServiceStack.OrmLite;
using ServiceStack.Redis;
using System;
using System.Data;

namespace Norvitro.DataPlatform.Core.Utils
{
    public class ServiceStackRepo
    {
        IDbConnection db;
        public IDbConnectionFactory DbFactory { get; set; }
        public IDbConnection Db
        {
            get
            {
                if (DbFactory == null)
                {
                    // The factory uses the ConnectionString in effect at first access, so later
                    // changes to ConnectionString don't reach it.
                    DbFactory = new OrmLiteConnectionFactory(ConnectionString, SqlServerDialect.Provider, false);
                }

                if (db == null)
                {
                    db = DbFactory.OpenDbConnection();
                }

                // A broken connection gets a new connection from the factory instead of being
                // reopened.
                if (db.State == ConnectionState.Broken)
                {
                    db = DbFactory.OpenDbConnection();
                }
                
                if (db.State == ConnectionState.Closed)
                {
                    db.Open();
                }
                
                return db;
            }
        }
        public string ConnectionString { get; set; }

        public void Dispose()
        {
            if (db != null)
                db.Dispose();
           
        }

        public ServiceStackRepo(string connectionString = "")
        {
            ConnectionString = connectionString;
            redisManager = new PooledRedisClientManager("localhost:6379");
        }

        PooledRedisClientManager redisManager = null;
        protected string channel_root = string.Empty;
        protected string channel_prefix = "/api";

        public void PublishTrigger(string channel, object o)
        {
            this.PublishTrigger(channel, o.ToJson());
        }

        public void PublishTrigger(string channel, string message)
        {
            // Publishing is skipped only when root and channel are both empty; with prefix "/api"
            // and root "", channel "x" publishes to "/api/x".
            if (string.IsNullOrEmpty(this.channel_root) && string.IsNullOrEmpty(channel))
                return;
            try
            {
                using (var redisClient = redisManager.GetClient())
                {
                    redisClient.PublishMessage(this.channel_prefix + this.channel_root + channel, message);
                }
            }
            catch (Exception e)
            {
                // Publish failures are logged and not rethrown.
                LogManager.GetLogger(GetType()).Error(e);
            }

        }
    }
}
