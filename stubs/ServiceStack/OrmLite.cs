// Stand-in for ServiceStack.OrmLite (not served on NuGet here): a model-to-table mapper over
// ADO.NET on SQLite (Microsoft.Data.Sqlite). SqlServerDialect.Provider stands in for SQL Server,
// which can't run here: it stores in the SQLite database that its connection string names.
// Values always travel as parameters.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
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
        SqlExpression<T> SqlExpression<T>();
        string ToAddColumnStatement(Type modelType, FieldDefinition fieldDef);
    }

    public class SqliteOrmLiteDialectProvider : IOrmLiteDialectProvider
    {
        public virtual IDbConnection CreateConnection(string connectionString)
        {
            return new SqliteConnection(connectionString);
        }

        public SqlExpression<T> SqlExpression<T>()
        {
            // This gives the same concrete SqlExpression<T> for every provider, and that class can
            // also be made with new. In ServiceStack, SqlExpression<T> is abstract and each
            // dialect supplies its own subclass.
            return new SqlExpression<T>();
        }

        public string ToAddColumnStatement(Type modelType, FieldDefinition fieldDef)
        {
            // The SQL Server provider inherits this SQLite form "ALTER TABLE t ADD COLUMN ...".
            // ServiceStack's SQL Server dialect writes "ALTER TABLE t ADD ..." with no COLUMN
            // keyword.
            return "ALTER TABLE " + OrmLiteWriteExtensions.Quote(ModelDefinition.For(modelType).ModelName) + " ADD COLUMN " + fieldDef.ColumnDefinition;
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
        public static IOrmLiteDialectProvider DialectProvider { get; set; } = SqliteDialect.Provider;
    }

    public class OrmLiteConnectionFactory : IDbConnectionFactory
    {
        readonly string connectionString;

        public OrmLiteConnectionFactory(string connectionString, IOrmLiteDialectProvider dialectProvider, bool setGlobalDialectProvider = true)
        {
            this.connectionString = connectionString;
            DialectProvider = dialectProvider;
            // AutoDisposeConnection is always true in this stub, and nothing here reads it. Each
            // CreateDbConnection opens a new connection. ServiceStack instead keeps and reuses one
            // connection for an in-memory SQLite database, so here a second in-memory connection
            // starts empty.
            AutoDisposeConnection = true;
            if (setGlobalDialectProvider)
                OrmLiteConfig.DialectProvider = dialectProvider;
        }

        public IOrmLiteDialectProvider DialectProvider { get; private set; }
        public bool AutoDisposeConnection { get; set; }

        public IDbConnection CreateDbConnection()
        {
            return DialectProvider.CreateConnection(connectionString);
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
        public string CustomFieldDefinition { get; set; }
        public bool IsUniqueIndex { get; set; }

        public string SqlType
        {
            get
            {
                if (CustomFieldDefinition != null)
                    return CustomFieldDefinition;
                var type = Nullable.GetUnderlyingType(PropertyInfo.PropertyType) ?? PropertyInfo.PropertyType;
                // Enums map to INTEGER columns here, and ToDbValue writes them as Int64.
                // ServiceStack's OrmLite stores enums as their names in text columns by default,
                // unless they are marked [EnumAsInt] or [Flags].
                if (type.IsEnum || type == typeof(bool) || type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte) || type == typeof(ulong) || type == typeof(uint))
                    return "INTEGER";
                if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
                    return "REAL";
                return type == typeof(byte[]) ? "BLOB" : "TEXT";
            }
        }

        public string ColumnDefinition
        {
            get { return OrmLiteWriteExtensions.Quote(FieldName) + " " + SqlType + (IsPrimaryKey ? " PRIMARY KEY" : "") + (IsPrimaryKey && AutoIncrement ? " AUTOINCREMENT" : ""); }
        }

        public override string ToString()
        {
            return FieldName;
        }

        /// <summary>The property's value as a parameter value; complex values are stored as JSON.</summary>
        public object GetValue(object instance)
        {
            return ToDbValue(PropertyInfo.GetValue(instance));
        }

        internal static object ToDbValue(object value)
        {
            if (value == null)
                return DBNull.Value;
            var type = value.GetType();
            if (type.IsEnum)
                return Convert.ToInt64(value);
            if (value is ulong)
                return Convert.ToInt64(value);
            return type.IsPrimitive || value is string || value is decimal || value is DateTime || value is DateTimeOffset || value is Guid || value is byte[] || value is TimeSpan
                ? value : JsonSerializer.SerializeToString(value, type);
        }

        /// <summary>Sets the property from a column value read back from SQLite.</summary>
        public void SetValue(object instance, object dbValue)
        {
            PropertyInfo.SetValue(instance, FromDbValue(dbValue, PropertyInfo.PropertyType));
        }

        internal static object FromDbValue(object value, Type propertyType)
        {
            if (value == null || value is DBNull)
                return null;
            var type = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
            if (type.IsInstanceOfType(value))
                return value;
            if (type.IsEnum)
                return value is string ? Enum.Parse(type, (string)value, true) : Enum.ToObject(type, Convert.ToInt64(value));
            if (type == typeof(bool))
                return value is string ? bool.Parse((string)value) : Convert.ToInt64(value) != 0;
            if (type == typeof(DateTime))
                return DateTime.Parse((string)value, CultureInfo.InvariantCulture);
            if (type == typeof(DateTimeOffset))
                return DateTimeOffset.Parse((string)value, CultureInfo.InvariantCulture);
            if (type == typeof(Guid))
                return Guid.Parse((string)value);
            if (type == typeof(TimeSpan))
                return TimeSpan.Parse((string)value, CultureInfo.InvariantCulture);
            if (typeof(IConvertible).IsAssignableFrom(type) && value is IConvertible)
                return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            return value is string ? JsonSerializer.DeserializeFromString((string)value, propertyType) : value;
        }
    }

    /// <summary>The table a class maps to: [Alias] or its name; columns from its public properties.</summary>
    public class ModelDefinition
    {
        static readonly ConcurrentDictionary<Type, ModelDefinition> Cache = new ConcurrentDictionary<Type, ModelDefinition>();

        public string ModelName { get; set; }
        public List<FieldDefinition> FieldDefinitions { get; set; }
        public List<string> PostCreateTableSql { get; set; }
        public FieldDefinition PrimaryKey { get { return FieldDefinitions.First(f => f.IsPrimaryKey); } }

        public static ModelDefinition For(Type type)
        {
            return Cache.GetOrAdd(type, t =>
            {
                var alias = t.GetCustomAttribute<AliasAttribute>();
                var fields = t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
                        && p.GetCustomAttribute<IgnoreAttribute>() == null && p.GetCustomAttribute<ReferenceAttribute>() == null)
                    .Select(p => new FieldDefinition
                    {
                        PropertyInfo = p,
                        FieldName = p.GetCustomAttribute<AliasAttribute>() != null ? p.GetCustomAttribute<AliasAttribute>().Name : p.Name,
                        IsPrimaryKey = p.GetCustomAttribute<PrimaryKeyAttribute>() != null,
                        AutoIncrement = p.GetCustomAttribute<AutoIncrementAttribute>() != null,
                        CustomFieldDefinition = p.GetCustomAttribute<CustomFieldAttribute>() != null ? p.GetCustomAttribute<CustomFieldAttribute>().Sql : null,
                        IsUniqueIndex = p.GetCustomAttribute<IndexAttribute>() != null && p.GetCustomAttribute<IndexAttribute>().Unique,
                    }).ToList();
                var key = fields.FirstOrDefault(f => f.IsPrimaryKey) ?? fields.FirstOrDefault(f => f.AutoIncrement)
                    ?? fields.FirstOrDefault(f => f.FieldName.Equals("Id", StringComparison.OrdinalIgnoreCase)) ?? fields.First();
                key.IsPrimaryKey = true;
                return new ModelDefinition
                {
                    ModelName = alias != null ? alias.Name : t.Name,
                    FieldDefinitions = fields,
                    PostCreateTableSql = t.GetCustomAttributes<PostCreateTableAttribute>().Select(a => a.Sql).ToList(),
                };
            });
        }
    }

    public static class ModelDefinition<T>
    {
        public static ModelDefinition Definition { get { return ModelDefinition.For(typeof(T)); } }
    }

    /// <summary>A query on T's table built from lambdas; the values become parameters.</summary>
    public class SqlExpression<T>
    {
        readonly ModelDefinition model = ModelDefinition.For(typeof(T));
        string where = "";
        readonly List<string> orderBy = new List<string>();
        int? rows;

        internal List<object> Params { get; private set; } = new List<object>();

        public SqlExpression<T> Where(Expression<Func<T, bool>> predicate)
        {
            return Append("AND", predicate);
        }

        public SqlExpression<T> Or(Expression<Func<T, bool>> predicate)
        {
            return Append("OR", predicate);
        }

        SqlExpression<T> Append(string op, Expression<Func<T, bool>> predicate)
        {
            string sql = VisitPredicate(predicate.Body);
            where = where.Length == 0 ? "(" + sql + ")" : "(" + where + " " + op + " (" + sql + "))";
            return this;
        }

        public SqlExpression<T> OrderBy(Expression<Func<T, object>> field)
        {
            orderBy.Clear();
            return ThenBy(field, "ASC");
        }

        public SqlExpression<T> OrderByDescending(Expression<Func<T, object>> field)
        {
            orderBy.Clear();
            return ThenBy(field, "DESC");
        }

        SqlExpression<T> ThenBy(Expression<Func<T, object>> field, string direction)
        {
            orderBy.Add(Visit(field.Body) + " " + direction);
            return this;
        }

        /// <summary>Orders by the named fields, ascending; a name starting with '-' descends.</summary>
        public SqlExpression<T> OrderBy(string fieldNames)
        {
            orderBy.Clear();
            foreach (var name in fieldNames.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()))
                orderBy.Add(Column(name.TrimStart('-')) + (name.StartsWith("-") ? " DESC" : " ASC"));
            return this;
        }

        public SqlExpression<T> OrderByFieldsDescending(params string[] fieldNames)
        {
            orderBy.Clear();
            orderBy.AddRange(fieldNames.Select(n => Column(n) + " DESC"));
            return this;
        }

        public SqlExpression<T> Limit(int rows)
        {
            this.rows = rows;
            return this;
        }

        string Column(string name)
        {
            var field = model.FieldDefinitions.FirstOrDefault(f => f.FieldName.Equals(name, StringComparison.OrdinalIgnoreCase) || f.PropertyInfo.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (field == null)
                throw new ArgumentException("Unknown field " + name + " of " + model.ModelName);
            return OrmLiteWriteExtensions.Quote(field.FieldName);
        }

        internal string WhereSql { get { return where.Length == 0 ? "" : " WHERE " + where; } }

        public string ToSelectStatement()
        {
            return "SELECT * FROM " + OrmLiteWriteExtensions.Quote(model.ModelName) + WhereSql
                + (orderBy.Count > 0 ? " ORDER BY " + string.Join(", ", orderBy) : "") + (rows.HasValue ? " LIMIT " + rows.Value : "");
        }

        public string ToCountStatement()
        {
            return "SELECT COUNT(*) FROM " + OrmLiteWriteExtensions.Quote(model.ModelName) + WhereSql;
        }

        public string ToDeleteStatement()
        {
            return "DELETE FROM " + OrmLiteWriteExtensions.Quote(model.ModelName) + WhereSql;
        }

        string Param(object value)
        {
            Params.Add(FieldDefinition.ToDbValue(value));
            return "@p" + (Params.Count - 1);
        }

        static Expression StripConvert(Expression e)
        {
            while (e.NodeType == ExpressionType.Convert || e.NodeType == ExpressionType.ConvertChecked)
                e = ((UnaryExpression)e).Operand;
            return e;
        }

        /// <summary>True when the expression reads a column of the row (x.Field, x.Field.Value).</summary>
        static bool IsColumn(Expression e)
        {
            e = StripConvert(e);
            var member = e as MemberExpression;
            if (member != null && member.Member.Name == "Value" && member.Expression != null && Nullable.GetUnderlyingType(member.Expression.Type) != null)
                member = StripConvert(member.Expression) as MemberExpression;
            return member != null && member.Expression is ParameterExpression;
        }

        static bool DependsOnRow(Expression e)
        {
            var finder = new ParameterFinder();
            finder.Visit(e);
            return finder.Found;
        }

        class ParameterFinder : ExpressionVisitor
        {
            public bool Found;
            protected override Expression VisitParameter(ParameterExpression node)
            {
                Found = true;
                return node;
            }
        }

        static object Evaluate(Expression e)
        {
            return Expression.Lambda(Expression.Convert(e, typeof(object))).Compile().DynamicInvoke();
        }

        string Visit(Expression e)
        {
            if (!DependsOnRow(e))
            {
                object value = Evaluate(e);
                return value is bool ? ((bool)value ? "1=1" : "1=0") : Param(value);
            }
            e = StripConvert(e);
            if (IsColumn(e))
            {
                var member = (MemberExpression)e;
                if (member.Member.Name == "Value" && !(member.Expression is ParameterExpression))
                    member = (MemberExpression)StripConvert(member.Expression);
                var column = Column(member.Member.Name);
                return member.Type == typeof(bool) && IsPredicateContext ? column + " = 1" : column;
            }
            var binary = e as BinaryExpression;
            if (binary != null)
            {
                string op;
                switch (binary.NodeType)
                {
                    case ExpressionType.AndAlso: return "(" + VisitPredicate(binary.Left) + " AND " + VisitPredicate(binary.Right) + ")";
                    case ExpressionType.OrElse: return "(" + VisitPredicate(binary.Left) + " OR " + VisitPredicate(binary.Right) + ")";
                    case ExpressionType.Equal: op = "="; break;
                    case ExpressionType.NotEqual: op = "<>"; break;
                    case ExpressionType.LessThan: op = "<"; break;
                    case ExpressionType.LessThanOrEqual: op = "<="; break;
                    case ExpressionType.GreaterThan: op = ">"; break;
                    case ExpressionType.GreaterThanOrEqual: op = ">="; break;
                    default: throw new NotSupportedException("Operator " + binary.NodeType);
                }
                Expression left = binary.Left, right = binary.Right;
                if (!DependsOnRow(right) && Evaluate(right) == null)
                    return VisitOperand(left) + (op == "=" ? " IS NULL" : " IS NOT NULL");
                return VisitOperand(left) + " " + op + " " + VisitOperand(right);
            }
            var call = e as MethodCallExpression;
            if (call != null && call.Object != null && IsColumn(call.Object) && call.Arguments.Count == 1)
            {
                string text = (Evaluate(call.Arguments[0]) ?? "").ToString().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
                string pattern;
                switch (call.Method.Name)
                {
                    case "Contains": pattern = "%" + text + "%"; break;
                    case "StartsWith": pattern = text + "%"; break;
                    case "EndsWith": pattern = "%" + text; break;
                    default: throw new NotSupportedException("Method " + call.Method.Name);
                }
                return VisitOperand(call.Object) + " LIKE " + Param(pattern) + " ESCAPE '\\'";
            }
            if (e.NodeType == ExpressionType.Not)
                return "NOT (" + VisitPredicate(((UnaryExpression)e).Operand) + ")";
            throw new NotSupportedException("Expression " + e);
        }

        bool IsPredicateContext;

        string VisitPredicate(Expression e)
        {
            IsPredicateContext = true;
            try { return Visit(e); }
            finally { IsPredicateContext = false; }
        }

        string VisitOperand(Expression e)
        {
            IsPredicateContext = false;
            return Visit(e);
        }
    }

    public static class OrmLiteWriteExtensions
    {
        internal static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        internal static IDbCommand Command(this IDbConnection db, string sql, IEnumerable<object> parameters = null)
        {
            var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            int i = 0;
            foreach (var value in parameters ?? Enumerable.Empty<object>())
            {
                var p = cmd.CreateParameter();
                p.ParameterName = "@p" + i++;
                p.Value = value ?? DBNull.Value;
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        static ModelDefinition Model<T>()
        {
            return ModelDefinition.For(typeof(T));
        }

        public static IOrmLiteDialectProvider GetDialectProvider(this IDbConnection db)
        {
            // This ignores db and always returns the global OrmLiteConfig.DialectProvider. In
            // ServiceStack, a connection opened by an OrmLiteConnectionFactory carries that
            // factory's own provider, and GetDialectProvider returns that one. Here they differ
            // whenever a factory was built with setGlobalDialectProvider false, or another factory
            // has since replaced the global provider.
            return OrmLiteConfig.DialectProvider;
        }

        public static bool TableExists(this IDbConnection db, string tableName)
        {
            using (var cmd = db.Command("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @p0", new object[] { tableName }))
                return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
        }

        public static bool TableExists<T>(this IDbConnection db)
        {
            return db.TableExists(Model<T>().ModelName);
        }

        /// <summary>Creates the table and its unique indexes, then runs its [PostCreateTable] SQL.</summary>
        public static void CreateTable<T>(this IDbConnection db)
        {
            var model = Model<T>();
            db.ExecuteSql("CREATE TABLE " + Quote(model.ModelName) + " (" + string.Join(", ", model.FieldDefinitions.Select(f => f.ColumnDefinition)) + ")");
            foreach (var field in model.FieldDefinitions.Where(f => f.IsUniqueIndex))
                db.ExecuteSql("CREATE UNIQUE INDEX " + Quote("uidx_" + model.ModelName + "_" + field.FieldName) + " ON " + Quote(model.ModelName) + " (" + Quote(field.FieldName) + ")");
            foreach (var sql in model.PostCreateTableSql)
                db.ExecuteSql(sql);
        }

        /// <summary>Creates the table when it is missing; true when it was created.</summary>
        public static bool CreateTableIfNotExists<T>(this IDbConnection db)
        {
            if (db.TableExists<T>())
                return false;
            db.CreateTable<T>();
            return true;
        }

        public static void DropTable<T>(this IDbConnection db)
        {
            db.ExecuteSql("DROP TABLE IF EXISTS " + Quote(Model<T>().ModelName));
        }

        public static void DropAndCreateTable<T>(this IDbConnection db)
        {
            db.DropTable<T>();
            db.CreateTable<T>();
        }

        public static int ExecuteSql(this IDbConnection db, string sql)
        {
            using (var cmd = db.Command(sql))
                return cmd.ExecuteNonQuery();
        }

        public static int ExecuteNonQuery(this IDbConnection db, string sql)
        {
            return db.ExecuteSql(sql);
        }

        /// <summary>Runs the caller's command on this connection.</summary>
        public static IEnumerable<T> ExecLazy<T>(this IDbConnection db, Func<IDbCommand, IEnumerable<T>> filter)
        {
            using (var cmd = db.CreateCommand())
                return filter(cmd);
        }

        /// <summary>Inserts the row (an auto-increment key is left to the database); with selectIdentity, answers the new id.</summary>
        public static long Insert<T>(this IDbConnection db, T obj, bool selectIdentity = false)
        {
            return db.Insert(obj, selectIdentity, false);
        }

        /// <summary>withKey: an auto-increment key is written with the object's own value.</summary>
        static long Insert<T>(this IDbConnection db, T obj, bool selectIdentity, bool withKey)
        {
            var model = Model<T>();
            var fields = model.FieldDefinitions.Where(f => !f.AutoIncrement || withKey && f.IsPrimaryKey).ToList();
            var sql = "INSERT INTO " + Quote(model.ModelName) + " (" + string.Join(", ", fields.Select(f => Quote(f.FieldName)))
                + ") VALUES (" + string.Join(", ", fields.Select((f, i) => "@p" + i)) + ")";
            using (var cmd = db.Command(sql, fields.Select(f => f.GetValue(obj))))
                cmd.ExecuteNonQuery();
            return selectIdentity ? db.LastInsertId() : 0;
        }

        public static void InsertAll<T>(this IDbConnection db, IEnumerable<T> objs)
        {
            foreach (var obj in objs)
                db.Insert(obj);
        }

        /// <summary>Updates the row with the object's primary key; answers the rows changed.</summary>
        public static int Update<T>(this IDbConnection db, T obj)
        {
            var model = Model<T>();
            var fields = model.FieldDefinitions.Where(f => !f.IsPrimaryKey).Concat(new[] { model.PrimaryKey }).ToList();
            var sql = "UPDATE " + Quote(model.ModelName) + " SET " + string.Join(", ", fields.Take(fields.Count - 1).Select((f, i) => Quote(f.FieldName) + " = @p" + i))
                + " WHERE " + Quote(model.PrimaryKey.FieldName) + " = @p" + (fields.Count - 1);
            using (var cmd = db.Command(sql, fields.Select(f => f.GetValue(obj))))
                return cmd.ExecuteNonQuery();
        }

        public static int UpdateAll<T>(this IDbConnection db, IEnumerable<T> objs)
        {
            return objs.Sum(o => db.Update(o));
        }

        /// <summary>Inserts the row, or updates it when its key exists; true when it was inserted.</summary>
        public static bool Save<T>(this IDbConnection db, T obj)
        {
            var key = Model<T>().PrimaryKey;
            object id = key.PropertyInfo.GetValue(obj);
            bool newAutoId = key.AutoIncrement && Convert.ToInt64(id) == 0;
            if (!newAutoId && db.SingleById<T>(id) != null)
            {
                db.Update(obj);
                return false;
            }
            long newId = db.Insert(obj, newAutoId, !newAutoId);
            if (newAutoId)
                key.SetValue(obj, newId);
            return true;
        }

        public static int SaveAll<T>(this IDbConnection db, IEnumerable<T> objs)
        {
            return objs.Count(o => db.Save(o));
        }

        public static long LastInsertId(this IDbConnection db)
        {
            using (var cmd = db.Command("SELECT last_insert_rowid()"))
                return Convert.ToInt64(cmd.ExecuteScalar());
        }

        static List<T> Read<T>(this IDbConnection db, string sql, IEnumerable<object> parameters, Dictionary<string, object> named = null)
        {
            var model = Model<T>();
            var result = new List<T>();
            using (var cmd = db.Command(sql, parameters))
            {
                foreach (var kv in named ?? new Dictionary<string, object>())
                {
                    var p = cmd.CreateParameter();
                    p.ParameterName = "@" + kv.Key;
                    p.Value = kv.Value;
                    cmd.Parameters.Add(p);
                }
                return Read<T>(cmd, model, result);
            }
        }

        static List<T> Read<T>(IDbCommand cmd, ModelDefinition model, List<T> result)
        {
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = Activator.CreateInstance<T>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var field = model.FieldDefinitions.FirstOrDefault(f => f.FieldName.Equals(reader.GetName(i), StringComparison.OrdinalIgnoreCase));
                        if (field != null)
                            field.SetValue(row, reader.GetValue(i));
                    }
                    result.Add(row);
                }
            }
            return result;
        }

        public static List<T> Select<T>(this IDbConnection db)
        {
            return db.Select(new SqlExpression<T>());
        }

        public static List<T> Select<T>(this IDbConnection db, SqlExpression<T> expression)
        {
            return db.Read<T>(expression.ToSelectStatement(), expression.Params);
        }

        public static List<T> Select<T>(this IDbConnection db, Expression<Func<T, bool>> predicate)
        {
            return db.Select(new SqlExpression<T>().Where(predicate));
        }

        public static long Count<T>(this IDbConnection db, SqlExpression<T> expression)
        {
            using (var cmd = db.Command(expression.ToCountStatement(), expression.Params))
                return Convert.ToInt64(cmd.ExecuteScalar());
        }

        public static int Delete<T>(this IDbConnection db, SqlExpression<T> expression)
        {
            using (var cmd = db.Command(expression.ToDeleteStatement(), expression.Params))
                return cmd.ExecuteNonQuery();
        }

        public static int DeleteById<T>(this IDbConnection db, object id)
        {
            var model = Model<T>();
            using (var cmd = db.Command("DELETE FROM " + Quote(model.ModelName) + " WHERE " + Quote(model.PrimaryKey.FieldName) + " = @p0", new[] { FieldDefinition.ToDbValue(id) }))
                return cmd.ExecuteNonQuery();
        }

        public static T SingleById<T>(this IDbConnection db, object id)
        {
            var model = Model<T>();
            return db.Read<T>("SELECT * FROM " + Quote(model.ModelName) + " WHERE " + Quote(model.PrimaryKey.FieldName) + " = @p0", new[] { FieldDefinition.ToDbValue(id) }).FirstOrDefault();
        }

        public static List<T> SelectByIds<T>(this IDbConnection db, IEnumerable ids)
        {
            var values = ids.Cast<object>().Select(FieldDefinition.ToDbValue).ToList();
            if (values.Count == 0)
                return new List<T>();
            var model = Model<T>();
            return db.Read<T>("SELECT * FROM " + Quote(model.ModelName) + " WHERE " + Quote(model.PrimaryKey.FieldName)
                + " IN (" + string.Join(", ", values.Select((v, i) => "@p" + i)) + ")", values);
        }

        /// <summary>The rows whose columns equal the anonymous object's values, e.g. new { Name = "x" }.</summary>
        public static List<T> Where<T>(this IDbConnection db, object anonType)
        {
            var model = Model<T>();
            var props = anonType.GetType().GetProperties();
            var columns = props.Select(p => model.FieldDefinitions.First(f => f.FieldName.Equals(p.Name, StringComparison.OrdinalIgnoreCase) || f.PropertyInfo.Name == p.Name));
            return db.Read<T>("SELECT * FROM " + Quote(model.ModelName) + (props.Length == 0 ? "" : " WHERE " + string.Join(" AND ", columns.Select((f, i) => Quote(f.FieldName) + " = @p" + i))),
                props.Select(p => FieldDefinition.ToDbValue(p.GetValue(anonType))));
        }

        public static T SingleWhere<T>(this IDbConnection db, string name, object value)
        {
            var model = Model<T>();
            var field = model.FieldDefinitions.First(f => f.FieldName.Equals(name, StringComparison.OrdinalIgnoreCase) || f.PropertyInfo.Name == name);
            return db.Read<T>("SELECT * FROM " + Quote(model.ModelName) + " WHERE " + Quote(field.FieldName) + " = @p0 LIMIT 1", new[] { FieldDefinition.ToDbValue(value) }).FirstOrDefault();
        }

        /// <summary>The first row of the given SQL, its @parameters named by the anonymous object's properties.</summary>
        public static T Single<T>(this IDbConnection db, string sql, object anonType = null)
        {
            var names = anonType == null ? new Dictionary<string, object>() : anonType.GetType().GetProperties().ToDictionary(p => p.Name, p => FieldDefinition.ToDbValue(p.GetValue(anonType)));
            return db.Read<T>(sql, null, names).FirstOrDefault();
        }
    }
}
