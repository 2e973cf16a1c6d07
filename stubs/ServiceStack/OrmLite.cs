// Stand-in for ServiceStack.OrmLite (not served on NuGet here): a model-to-table mapper over
// ADO.NET on SQLite (Microsoft.Data.Sqlite). SqlServerDialect.Provider stands in for SQL Server,
// which can't run here: it stores in the SQLite database that its connection string names.
// Values always travel as parameters.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using Microsoft.Data.Sqlite;
using ServiceStack.Data;
using ServiceStack.DataAnnotations;
using ServiceStack.Text;

namespace ServiceStack.Data
{
    public interface IDbConnectionFactory
    {
        IDbConnection OpenDbConnection();
        IDbConnection CreateDbConnection();
    }
}

namespace ServiceStack.OrmLite
{
    public interface IOrmLiteDialectProvider
    {
        IDbConnection CreateConnection(string connectionString);
    }

    public class SqliteOrmLiteDialectProvider : IOrmLiteDialectProvider
    {
        public virtual IDbConnection CreateConnection(string connectionString)
        {
            return new SqliteConnection(connectionString);
        }
    }

    /// <summary>
    /// SQL Server stand-in: the database named by "Database" or "Initial Catalog" is the SQLite file
    /// of that name (with ".db"); a plain "Data Source=file" connection string is used as it is.
    /// </summary>
    public class SqlServerOrmLiteDialectProvider : SqliteOrmLiteDialectProvider
    {
        public override IDbConnection CreateConnection(string connectionString)
        {
            var given = new DbConnectionStringBuilder { ConnectionString = connectionString };
            object database;
            if (given.TryGetValue("Database", out database) || given.TryGetValue("Initial Catalog", out database))
                connectionString = new SqliteConnectionStringBuilder { DataSource = database + ".db" }.ToString();
            return base.CreateConnection(connectionString);
        }
    }

    public static class SqliteDialect
    {
        public static IOrmLiteDialectProvider Provider = new SqliteOrmLiteDialectProvider();
    }

    public static class SqlServerDialect
    {
        public static IOrmLiteDialectProvider Provider = new SqlServerOrmLiteDialectProvider();
    }

    public static class OrmLiteConfig
    {
        public static IOrmLiteDialectProvider DialectProvider { get; set; }
    }

    public class OrmLiteConnectionFactory : IDbConnectionFactory
    {
        readonly string connectionString;
        readonly IOrmLiteDialectProvider provider;

        public OrmLiteConnectionFactory(string connectionString, IOrmLiteDialectProvider dialectProvider, bool setGlobalDialectProvider = true)
        {
            this.connectionString = connectionString;
            provider = dialectProvider;
            if (setGlobalDialectProvider)
                OrmLiteConfig.DialectProvider = dialectProvider;
        }

        public IDbConnection CreateDbConnection()
        {
            return provider.CreateConnection(connectionString);
        }

        public IDbConnection OpenDbConnection()
        {
            var db = CreateDbConnection();
            db.Open();
            return db;
        }
    }

    /// <summary>A mapped column: its property, name and SQL type.</summary>
    public class FieldDefinition
    {
        public PropertyInfo PropertyInfo { get; set; }
        public string FieldName { get; set; }
        public bool IsPrimaryKey { get; set; }
        public bool AutoIncrement { get; set; }

        public string SqlType
        {
            get
            {
                var type = Nullable.GetUnderlyingType(PropertyInfo.PropertyType) ?? PropertyInfo.PropertyType;
                if (type.IsEnum || type == typeof(bool) || type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte))
                    return "INTEGER";
                if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
                    return "REAL";
                return type == typeof(byte[]) ? "BLOB" : "TEXT";
            }
        }

        /// <summary>The property's value as a parameter value; complex values are stored as JSON.</summary>
        public object GetValue(object instance)
        {
            object value = PropertyInfo.GetValue(instance);
            if (value == null)
                return DBNull.Value;
            var type = value.GetType();
            if (type.IsEnum)
                return Convert.ToInt64(value);
            return type.IsPrimitive || value is string || value is decimal || value is DateTime || value is DateTimeOffset || value is Guid || value is byte[] || value is TimeSpan
                ? value : JsonSerializer.SerializeToString(value, type);
        }
    }

    /// <summary>The table a class maps to: [Alias] or its name; columns from its public properties.</summary>
    public class ModelDefinition
    {
        static readonly ConcurrentDictionary<Type, ModelDefinition> Cache = new ConcurrentDictionary<Type, ModelDefinition>();

        public string ModelName { get; set; }
        public List<FieldDefinition> FieldDefinitions { get; set; }
        public FieldDefinition PrimaryKey { get { return FieldDefinitions.First(f => f.IsPrimaryKey); } }

        public static ModelDefinition For(Type type)
        {
            return Cache.GetOrAdd(type, t =>
            {
                var alias = t.GetCustomAttribute<AliasAttribute>();
                var fields = t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && p.GetCustomAttribute<IgnoreAttribute>() == null)
                    .Select(p => new FieldDefinition
                    {
                        PropertyInfo = p,
                        FieldName = p.GetCustomAttribute<AliasAttribute>() != null ? p.GetCustomAttribute<AliasAttribute>().Name : p.Name,
                        IsPrimaryKey = p.GetCustomAttribute<PrimaryKeyAttribute>() != null,
                        AutoIncrement = p.GetCustomAttribute<AutoIncrementAttribute>() != null,
                    }).ToList();
                var key = fields.FirstOrDefault(f => f.IsPrimaryKey) ?? fields.FirstOrDefault(f => f.AutoIncrement)
                    ?? fields.FirstOrDefault(f => f.FieldName.Equals("Id", StringComparison.OrdinalIgnoreCase)) ?? fields.First();
                key.IsPrimaryKey = true;
                return new ModelDefinition { ModelName = alias != null ? alias.Name : t.Name, FieldDefinitions = fields };
            });
        }
    }

    public static class OrmLiteWriteExtensions
    {
        internal static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        internal static IDbCommand Command(this IDbConnection db, string sql, IEnumerable<KeyValuePair<string, object>> parameters = null)
        {
            var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            foreach (var kv in parameters ?? Enumerable.Empty<KeyValuePair<string, object>>())
            {
                var p = cmd.CreateParameter();
                p.ParameterName = "@" + kv.Key;
                p.Value = kv.Value ?? DBNull.Value;
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        static IEnumerable<KeyValuePair<string, object>> Values(IEnumerable<FieldDefinition> fields, object obj)
        {
            return fields.Select((f, i) => new KeyValuePair<string, object>("p" + i, f.GetValue(obj)));
        }

        public static bool TableExists<T>(this IDbConnection db)
        {
            var sql = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @p0";
            using (var cmd = db.Command(sql, new[] { new KeyValuePair<string, object>("p0", ModelDefinition.For(typeof(T)).ModelName) }))
                return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
        }

        public static void CreateTable<T>(this IDbConnection db)
        {
            var model = ModelDefinition.For(typeof(T));
            var columns = model.FieldDefinitions.Select(f => Quote(f.FieldName) + " " + f.SqlType
                + (f.IsPrimaryKey ? " PRIMARY KEY" : "") + (f.IsPrimaryKey && f.AutoIncrement ? " AUTOINCREMENT" : ""));
            using (var cmd = db.Command("CREATE TABLE " + Quote(model.ModelName) + " (" + string.Join(", ", columns) + ")"))
                cmd.ExecuteNonQuery();
        }

        /// <summary>Creates the table when it is missing; true when it was created.</summary>
        public static bool CreateTableIfNotExists<T>(this IDbConnection db)
        {
            if (db.TableExists<T>())
                return false;
            db.CreateTable<T>();
            return true;
        }

        /// <summary>Inserts the row (an auto-increment key is left to the database); with selectIdentity, answers the new id.</summary>
        public static long Insert<T>(this IDbConnection db, T obj, bool selectIdentity = false)
        {
            var model = ModelDefinition.For(typeof(T));
            var fields = model.FieldDefinitions.Where(f => !f.AutoIncrement).ToList();
            var sql = "INSERT INTO " + Quote(model.ModelName) + " (" + string.Join(", ", fields.Select(f => Quote(f.FieldName)))
                + ") VALUES (" + string.Join(", ", fields.Select((f, i) => "@p" + i)) + ")";
            using (var cmd = db.Command(sql, Values(fields, obj)))
                cmd.ExecuteNonQuery();
            return selectIdentity ? db.LastInsertId() : 0;
        }

        /// <summary>Updates the row with the object's primary key; answers the rows changed.</summary>
        public static int Update<T>(this IDbConnection db, T obj)
        {
            var model = ModelDefinition.For(typeof(T));
            var fields = model.FieldDefinitions.Where(f => !f.IsPrimaryKey).Concat(new[] { model.PrimaryKey }).ToList();
            var sql = "UPDATE " + Quote(model.ModelName) + " SET " + string.Join(", ", fields.Take(fields.Count - 1).Select((f, i) => Quote(f.FieldName) + " = @p" + i))
                + " WHERE " + Quote(model.PrimaryKey.FieldName) + " = @p" + (fields.Count - 1);
            using (var cmd = db.Command(sql, Values(fields, obj)))
                return cmd.ExecuteNonQuery();
        }

        public static long LastInsertId(this IDbConnection db)
        {
            using (var cmd = db.Command("SELECT last_insert_rowid()"))
                return Convert.ToInt64(cmd.ExecuteScalar());
        }
    }
}
