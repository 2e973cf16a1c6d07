/*
 * Maps a class T to a SQL Server table through reflection and runs create, read, update and delete
 * statements for it with Dapper. The constructor reads the table name, the column map and the
 * single key property from attributes on T. The SQL text is built from that map the first time
 * each statement is needed and then cached on the instance. Each public call opens its own
 * SqlConnection, runs its statements and disposes the connection. Insert reads the new identity
 * back on the same connection and writes it into the object's key property.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Reflection;
using System.Data;
using System.Data.SqlClient;
using Dapper;
using System.Dynamic;
using System.Linq;
using System.Globalization;
namespace Norvitro.DataPlatform.Core.DB
{
    [Obsolete("Not used anymore")]
    public class Repository<T, K> : IRepository<T, K>
    {
        protected string _connectionString = string.Empty;
        /// <summary>
        /// Instance-level lock: inserts through the same repository instance run one at a time,
        /// while other instances use their own lock.
        /// </summary>
        protected readonly object _insertLock = new object();

        private TableNameAttribute _tableName;
        /// <summary>
        /// Maps each property name of T that is not marked Ignore to its column attribute. A
        /// property without a TableColumn attribute gets one named after the property.
        /// </summary>
        private Dictionary<string, TableColumnAttribute> _columnPropertyAssociation;
        /// <summary>
        /// The key's database column name, which the generated statements use as both the column
        /// and the parameter name.
        /// </summary>
        private string _keyColumnName;
        /// <summary>
        /// The key's C# property name, used to alias the identity value and to set it back on the
        /// object by reflection.
        /// </summary>
        private string _keyColumnProperty;
        private Type _keyColumnType;

        /// <summary>
        /// Cached SQL text, filled lazily by the properties below.
        /// </summary>
        private string _baseSelectString;
        private string _baseSelectStringWithPK;
        private string _baseSelectStringWithPKAndIdentity;
        private string _baseInsertString;
        private string _baseUpdateString;
        private string _baseDeleteString;

        /// <summary>
        /// Reads the connection string stored under this fixed name in the application
        /// configuration.
        /// </summary>
        public Repository()
            : this(ConfigurationManager.ConnectionStrings["babelfish_main_db"].ConnectionString)
        {

        }

        public Repository(string connectionString)
        {
            _connectionString = connectionString;
            // Runs during construction, so a type without a Key property throws here before any
            // query is attempted.
            GetTableColumnInformation();
        }

        protected string BaseSelectString
        {
            get
            {
                // The generated text is never empty, so each statement is built once per instance
                // and then reused.
                if (string.IsNullOrEmpty(_baseSelectString))
                {
                    _baseSelectString = GenerateSelectString();
                }

                return _baseSelectString;
            }
        }

        protected string BaseInsertString
        {
            get
            {
                if (string.IsNullOrEmpty(_baseInsertString))
                {
                    _baseInsertString = GenerateInsertString();
                }

                return _baseInsertString;
            }
        }

        /// <summary>
        /// Builds the insert that supplies the key value explicitly, for tables whose key is not
        /// generated.
        /// </summary>
        protected string BaseInsertStringWithPK
        {
            get
            {
                if (string.IsNullOrEmpty(_baseSelectStringWithPK))
                {
                    _baseSelectStringWithPK = GenerateInsertStringWithPK();
                }

                return _baseSelectStringWithPK;
            }
        }

        protected string BaseInsertStringWithPKAndIdentity
        {
            get
            {
                if (string.IsNullOrEmpty(_baseSelectStringWithPKAndIdentity))
                {
                    _baseSelectStringWithPKAndIdentity = GenerateInsertStringWithPKAndSetIdentity();
                }

                return _baseSelectStringWithPKAndIdentity;
            }
        }

        protected string BaseUpdateString
        {
            get
            {
                if (string.IsNullOrEmpty(_baseUpdateString))
                {
                    _baseUpdateString = GenerateUpdateString();
                }

                return _baseUpdateString;
            }
        }

        protected string BaseDeleteString
        {
            get
            {
                if (string.IsNullOrEmpty(_baseDeleteString))
                {
                    _baseDeleteString = GenerateDeleteString();
                }
                return _baseDeleteString;
            }
        }

        /// <summary>
        /// Returns an already opened connection. Every caller wraps it in using, so each operation
        /// gets a fresh connection.
        /// </summary>
        protected IDbConnection OpenConnection()
        {
            var connection = new SqlConnection(_connectionString);
            connection.Open();

            return connection;
        }

        public T Get(K key)
        {
            using (var connection = OpenConnection())
            {
                IDictionary<string, object> dapperParameters = new ExpandoObject();
                // The ExpandoObject serves as a name-to-value bag, so the parameter can be named
                // after the key column at run time.
                dapperParameters.Add(_keyColumnName, key);

                string query = string.Format("{0} WHERE {1} = @{2}", BaseSelectString, _keyColumnName, _keyColumnName);

                // SingleOrDefault gives default(T) when no row matches and throws if the key
                // matches more than one row.
                return connection.Query<T>(query, dapperParameters).SingleOrDefault();
            }
        }

        /// <summary>
        /// Runs the given SQL exactly as passed, with no parameters, and maps the result columns
        /// onto T by name.
        /// </summary>
        public IEnumerable<T> CustomSelect(string customQuery)
        {
            using (var connection = OpenConnection())
            {
                return connection.Query<T>(customQuery);
            }
        }

        public int CustomExecute(string customQuery)
        {
            using (var connection = OpenConnection())
            {
                return connection.Execute(customQuery);
            }
        }

        /// <summary>
        /// Uses the base SELECT with no WHERE clause, so every row of the table is returned.
        /// </summary>
        public IEnumerable<T> GetAll()
        {
            using (var connection = OpenConnection())
            {
                return connection.Query<T>(BaseSelectString);
            }
        }

        public int Delete(T objectToDelete)
        {
            using (var connection = OpenConnection())
            {
                // Only the key property of the object is used, through the @key parameter in the
                // DELETE's WHERE clause.
                return connection.Execute(BaseDeleteString, objectToDelete);
            }
        }

        public K Insert(T newObject)
        {
            lock (_insertLock)
            {
                using (var connection = OpenConnection())
                {
                    connection.Execute(BaseInsertString, newObject);
                    // The identity must be read on this same connection before it is disposed,
                    // because @@IDENTITY is scoped to the session.
                    return SetIdentity(connection, newObject);
                }
            }
        }

        /// <summary>
        /// Returns the same object it was given, unchanged, since the caller supplied the key.
        /// </summary>
        public T InsertWithPK(T newObject)
        {
            lock (_insertLock)
            {
                using (var connection = OpenConnection())
                {
                    connection.Execute(BaseInsertStringWithPK, newObject);
                    return newObject;
                }
            }
        }

        /// <summary>
        /// Same as InsertWithPK, but the batch switches IDENTITY_INSERT on and off so a chosen
        /// value can be written into an identity column.
        /// </summary>
        public T InsertWithPKAndIdentity(T newObject)
        {
            lock (_insertLock)
            {
                using (var connection = OpenConnection())
                {
                    connection.Execute(BaseInsertStringWithPKAndIdentity, newObject);
                    return newObject;
                }
            }
        }

        /// <summary>
        /// Writes every non-key column from the object to the row whose key equals the object's
        /// key, and returns the affected row count.
        /// </summary>
        public int Update(T updatedObject)
        {
            using (var connection = OpenConnection())
            {
                return connection.Execute(BaseUpdateString, updatedObject);
            }
        }

        protected K SetIdentity(IDbConnection connection, T objectToSetId)
        {
            // @@IDENTITY gives the last identity value this connection's session inserted; it is
            // aliased to the key property name so it can be read back by that name.
            var dapperIdReturn = (IDictionary<string, object>)connection.Query
                (string.Format("SELECT @@IDENTITY as {0}", _keyColumnProperty))
            .First();

            // @@IDENTITY comes back as a decimal, so it is narrowed to the key property's type
            // before assignment, e.g. 42m becomes 42L for a long key.
            object id = ConvertKeyValue(dapperIdReturn[_keyColumnProperty]);

            // Writes the converted identity into the object's key property, so the caller's
            // instance holds the new key after Insert.
            typeof(T).GetProperty(_keyColumnProperty)
                .SetValue(objectToSetId, id, BindingFlags.SetProperty, null, null, CultureInfo.InvariantCulture);

            // Unboxing to K throws InvalidCastException when the converted value's type is not
            // exactly K, for example a decimal left as is for a short key.
            return (K)id;
        }

        protected void GetTableColumnInformation()
        {
            MemberInfo info = typeof(T);
            // SingleOrDefault throws if a type has more than one TableName attribute. Without one,
            // the class name is used as the table name.
            _tableName = info.GetCustomAttributes(true)
                .OfType<TableNameAttribute>()
                .SingleOrDefault();

            if (_tableName == null)
                _tableName = new TableNameAttribute(info.Name);

            PropertyInfo[] properties = typeof(T).GetProperties();

            _columnPropertyAssociation = new Dictionary<string, TableColumnAttribute>();

            // Builds the column map. Ignored properties are left out of every generated statement.
            properties.ToList().ForEach((x) =>
            {
                TableColumnAttribute columnAttribute = x.GetCustomAttributes(true)
                            .OfType<TableColumnAttribute>()
                            .SingleOrDefault();

                if (columnAttribute == null)
                    columnAttribute = new TableColumnAttribute(x.Name);

                IgnoreAttribute isIgnored = x.GetCustomAttributes(true)
                               .OfType<IgnoreAttribute>()
                               .SingleOrDefault();


                if (isIgnored == null)
                    _columnPropertyAssociation.Add(x.Name, columnAttribute);
            });


            // Exactly one property may carry Key: none throws below, and more than one makes
            // SingleOrDefault throw.
            PropertyInfo keyProperty = properties
                .SingleOrDefault(x => x.GetCustomAttributes(true).OfType<KeyAttribute>().Any());

            if (keyProperty == default(PropertyInfo))
                throw new Exception(string.Format("Error, no Key attribute specified on any property of type {0}", info.Name));

            _keyColumnType = keyProperty.PropertyType;

            TableColumnAttribute keyColumn = keyProperty
                .GetCustomAttributes(true)
                .OfType<TableColumnAttribute>()
                .SingleOrDefault();

            // The key's column name falls back to the property name when there is no TableColumn
            // attribute, the same rule the column map uses.
            if (keyColumn == null)
                _keyColumnName = keyProperty.Name;
            else
                _keyColumnName = keyColumn.TableColumnName;

            _keyColumnProperty = keyProperty.Name;
        }

        private string GenerateSelectString()
        {
            string selectString = "SELECT ";

            // Aliases each column to its property name so Dapper can map rows onto T. For example,
            // a Name property on column order_name gives "SELECT Id AS Id,order_name AS Name FROM
            // Orders".
            selectString += string.Join(",", _columnPropertyAssociation.Select(x =>
               string.Format("{0} AS {1}", x.Value.TableColumnName, x.Key)));

            selectString += " FROM " + _tableName.TableName;

            return selectString;
        }

        private string GenerateInsertString()
        {
            string insertString = string.Format("INSERT INTO {0} (", _tableName.TableName);

            // Leaves the key column out so the database generates it. With the example above, this
            // gives "INSERT INTO Orders (order_name) VALUES (@order_name)".
            insertString += string.Join(",", _columnPropertyAssociation.Where(x => x.Value.TableColumnName != _keyColumnName)
                .Select(x => x.Value.TableColumnName));

            insertString += ") VALUES (";

            insertString += string.Join(",", _columnPropertyAssociation.Where(x => x.Value.TableColumnName != _keyColumnName)
                .Select(x => string.Format("@{0}", x.Value.TableColumnName)));

            insertString += ")";

            return insertString;
        }

        private string GenerateInsertStringWithPK()
        {
            string insertString = string.Format("INSERT INTO {0} (", _tableName.TableName);

            insertString += string.Join(",", _columnPropertyAssociation.Where(x => x.Value.TableColumnName != _keyColumnName)
                .Select(x => x.Value.TableColumnName));
            // The key column is appended after the other columns, and its parameter is appended in
            // the same position below, so the two lists stay aligned.
            insertString += "," + _keyColumnName;

            insertString += ") VALUES (";

            insertString += string.Join(",", _columnPropertyAssociation.Where(x => x.Value.TableColumnName != _keyColumnName)
                .Select(x => string.Format("@{0}", x.Value.TableColumnName)));
            insertString += "," + string.Format("@{0}", _keyColumnName);

            insertString += ")";

            return insertString;
        }

        private string GenerateInsertStringWithPKAndSetIdentity()
        {
            // IDENTITY_INSERT is turned on before the insert and back off at its end, all within
            // one batch on one connection.
            string insertString = string.Format("SET IDENTITY_INSERT {0} ON  ", _tableName.TableName);

            insertString += string.Format("INSERT INTO {0} (", _tableName.TableName);

            insertString += string.Join(",", _columnPropertyAssociation.Where(x => x.Value.TableColumnName != _keyColumnName)
                .Select(x => x.Value.TableColumnName));
            insertString += "," + _keyColumnName;

            insertString += ") VALUES (";

            insertString += string.Join(",", _columnPropertyAssociation.Where(x => x.Value.TableColumnName != _keyColumnName)
                .Select(x => string.Format("@{0}", x.Value.TableColumnName)));
            insertString += "," + string.Format("@{0}", _keyColumnName);

            insertString += ")";

            insertString += string.Format("  SET IDENTITY_INSERT {0} OFF  ", _tableName.TableName);

            return insertString;
        }


        private string GenerateUpdateString()
        {
            string updateString = string.Format("UPDATE {0} SET ", _tableName.TableName);

            // Every non-key column is set, so properties left at default values overwrite the
            // stored ones.
            updateString += string.Join(",", _columnPropertyAssociation.Where(x => x.Value.TableColumnName != _keyColumnName)
                .Select(x => string.Format(" {0} = @{1}", x.Value.TableColumnName, x.Value.TableColumnName)));

            updateString += string.Format(" WHERE {0} = @{1}", _keyColumnName, _keyColumnName);

            return updateString;
        }

        private string GenerateDeleteString()
        {
            // Deletes only the row matched by the key parameter.
            string deleteString = string.Format("DELETE FROM {0} ", _tableName.TableName);

            deleteString += string.Format(" WHERE {0} = @{1}", _keyColumnName, _keyColumnName);

            return deleteString;
        }

        private object ConvertKeyValue(object keyValue)
        {
            // Only a decimal is narrowed, to long or int to match the key property. A decimal for
            // any other key type, and every non-decimal value, is returned unchanged.
            if (keyValue is decimal)
            {
                if (_keyColumnType == typeof(long))
                {
                    return Convert.ToInt64(keyValue);
                }
                else if (_keyColumnType == typeof(int))
                {
                    return Convert.ToInt32(keyValue);
                }
                else
                {
                    return keyValue;
                }
            }
            else
            {
                return keyValue;
            }
        }
    }
}
