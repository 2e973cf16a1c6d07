/*
 * Base ServiceStack service that other services extend for shared plumbing: a database connection
 * that is reopened when the inherited one is not open, reflection helpers that turn [DataMember]
 * properties into DataTable columns and rows for SqlBulkCopy or CREATE TABLE text, and a Redis
 * cache layer whose writes push ids or message numbers to subscriber lists. Bulk loading runs
 * ToDataTable, then AddRowsToDataTable, then the DataTable BulkInsert, and all of them name
 * columns by Alias or by the upper-cased property name. Two static flags gate cache reads and
 * writes for every instance in the process. ActivityStart and ActivityStartRepo must precede their
 * matching Stop calls, which read the stopwatch properties.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;
using System.Data.SqlClient;
using ServiceStack;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using ServiceStack.OrmLite;
using ServiceStack.Text;
using ServiceStack.DataAnnotations;
using ServiceStack.Logging;
using Norvitro.DataPlatform.API.Types;
using ServiceStack.Redis;
using ServiceStack.Caching;
using System.Linq;
using ServiceStack.Auth;
using ServiceStack.Configuration;
using ServiceStack.Web;
using System.Threading;
using System.Diagnostics;
using System.Net.Mail;
using System.Net.Mime;
using TimeZoneNames;
using System.Xml.Serialization;
using System.ServiceModel.Syndication;
using System.CodeDom;
using System.Security.Cryptography;
using System.Drawing;
using ServiceStack.Razor;
using ServiceStack.Text.Json;
using System.Linq.Expressions;

using System.Net.NetworkInformation;
using ServiceStack.Data;
using System.Resources;

using System.Web;
using System.Xml.Schema;
using Funq;
using System.Data.Common;


namespace Norvitro.DataPlatform.API.Services
{
    /// <summary>
    /// Timing state lives on each instance: the stopwatches and CreatedAt are instance properties,
    /// unlike the static cache flags further down.
    /// </summary>
    public class TorrozaService : Service, IDisposable
    {
        private bool disposed = false;

        public TorrozaService()
            : base()
        {
            // CreatedAt uses local time (DateTime.Now), not UTC.
            CreatedAt = DateTime.Now;
        }

        /// <summary>
        /// Reads the base URI from the registered cache client under key "api:baseuri" on every
        /// call. It returns null only when no cache client is registered; otherwise whatever the
        /// key holds is passed to the client as its base URI.
        /// </summary>
        protected JsonServiceClient GetJsonClient()
        {
            var cacheClient = ServiceStackHost.Instance.GetCacheClient();

            // Return from shared cache
            if (cacheClient != null)
                return new JsonServiceClient(cacheClient.Get<string>("api:baseuri"));

            return null;
        }

        protected void AddOpenSearch(BDOresponse response, OpenSearch openSearch)
        {
            response.AddOpenSearch(openSearch);
        }

        protected void ActivityLog(BDOresponse response)
        {
        }

        /// <summary>
        /// Ignores response and replaces stopWatch with a new running one. ActivityStop reads that
        /// property, so calling Stop first on a fresh instance would dereference null.
        /// </summary>
        protected void ActivityStart(BDOresponse response)
        {
            stopWatch = new Stopwatch();
            stopWatch.Start();
        }

        /// <summary>
        /// Same pattern for the repository timer; ActivityStopRepo needs this call first.
        /// </summary>
        protected void ActivityStartRepo()
        {
            stopWatchRepo = new Stopwatch();
            stopWatchRepo.Start();
        }

        /// <summary>
        /// Stops the timer and returns whole milliseconds since ActivityStart, so 1.8 s elapsed
        /// gives 1800. A second call returns the same value because the stopped watch no longer
        /// advances.
        /// </summary>
        protected long ActivityStop()
        {
            stopWatch.Stop();
            return stopWatch.ElapsedMilliseconds;
        }

        protected long ActivityStopRepo()
        {
            stopWatchRepo.Stop();
            return stopWatchRepo.ElapsedMilliseconds;
        }

        public DateTime CreatedAt { get; set; }
        public Stopwatch stopWatch { get; set; }                // ACTIVITY_STOPWATCH used in WS
        public Stopwatch stopWatchRepo { get; set; }            // ACTIVITY_STOPWATCH used in Repo
        /// <summary>
        /// Used by every NotifyChannel overload and must be assigned before any of them runs.
        /// </summary>
        public IServerEvents ServerEvents { get; set; }
        /// <summary>
        /// Supplies the Redis client for every Cache* method; each method takes a client in a using
        /// block and disposes it when done.
        /// </summary>
        public IRedisClientsManager RedisManager { get; set; }

        /// <summary>
        /// Returns the inherited connection only when it exists and is open; otherwise it opens a
        /// new one through NewDbConn. If reading base.Db itself throws, the error is logged and a
        /// new connection is opened instead, so errors reach the caller only from NewDbConn.
        /// </summary>
        public override IDbConnection Db
        {
            get
            {
                IDbConnection conn= null;
                try
                {
                    IDbConnection baseConn = base.Db;
                    if (baseConn == null || baseConn.State != ConnectionState.Open)
                        conn = this.NewDbConn();
                    else
                        conn = baseConn;
                }
                catch (Exception Ex)
                {
                    if (GenericServiceLog != null)
                        GenericServiceLog.Error("Exception in TorrozaService:Db", Ex);
                    return this.NewDbConn();
                }
                return conn;
            }
        }        
            
        /// <summary>
        /// Logger for the error paths below; several of them check it for null before use.
        /// </summary>
        public ILog GenericServiceLog { get; set; }

        /// <summary>
        /// Resolves the registered IDbConnectionFactory and opens a connection only when it is an
        /// OrmLiteConnectionFactory; for any other factory, or for none, the method returns null.
        /// Every exception is logged as Fatal and rethrown.
        /// </summary>
        private IDbConnection NewDbConn()
        {
            IDbConnection conn = null;
            try
            {
                var dbFactory = this.TryResolve<IDbConnectionFactory>();
                if (dbFactory is ServiceStack.OrmLite.OrmLiteConnectionFactory)
                {
                    ServiceStack.OrmLite.OrmLiteConnectionFactory connFactory = dbFactory as ServiceStack.OrmLite.OrmLiteConnectionFactory;
                    conn = connFactory.OpenDbConnection();
                    // The dialect is recognised by the provider's type name. SQLite connections
                    // are kept from auto-disposal, while any other dialect gets READ UNCOMMITTED
                    // on the new connection, so later reads on it may see uncommitted data.
                    if (connFactory.DialectProvider.GetType().Name == "SqliteOrmLiteDialectProvider")
                        connFactory.AutoDisposeConnection = false;
                    if (connFactory.DialectProvider.GetType().Name != "SqliteOrmLiteDialectProvider")
                        conn.ExecuteSql("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
                }
            }
            catch (SqlException SQLEx)
            {
                if (GenericServiceLog != null)
                    GenericServiceLog.Fatal("SQL Exception in TorrozaService:NewDbConn()", SQLEx);
                throw SQLEx;
            }
            catch (InvalidOperationException IOEx)
            {
                if (GenericServiceLog != null)
                    GenericServiceLog.Fatal("Exception in TorrozaService:NewDbConn(), InvalidOperation (timeout or maxpool reached)", IOEx);
                throw IOEx;
            }
            catch (Exception Ex)
            {
                if (GenericServiceLog != null)
                    GenericServiceLog.Fatal("Exception in TorrozaService:NewDbConn()", Ex);
                throw Ex;
            }

            return conn;
        }

        /// <summary>
        /// Marks the instance disposed, then lets the base Service release its resources.
        /// </summary>
        public override void Dispose()
        {
            this.disposed = true;
            base.Dispose();
        }

        /// <summary>
        /// Builds a SELECT column list from a comma-separated fields string. When fields is null it
        /// instead returns the expression cut to start at its first double quote. Validation
        /// failures and other errors inside the try are logged and yield an empty string, and an
        /// empty fields string also yields empty.
        /// </summary>
        public string SelectSpecificFields(string sqlExpresssion, string fields)
        {
            string selectFields = "";
            // The expression must contain a double quote: with none, IndexOf gives -1 and
            // Substring throws here, outside the try, so the caller receives the exception.
            int firstQuote = sqlExpresssion.IndexOf("\"");
            sqlExpresssion = sqlExpresssion.Substring(firstQuote, sqlExpresssion.Length - firstQuote);

            try
            {
                if (fields != null)
                {
                    // Only word characters, commas and parentheses are allowed; anything else,
                    // spaces included, raises the exception caught below.
                    if (fields.Contains(" ") || !Regex.IsMatch(fields, @"^[\w,()]*$"))
                        throw new Exception("Invalid specified fields");

                    if (!fields.IsEmpty())
                    {
                        string[] fieldList = fields.Split(new char[] { ',' });
                        foreach (string field in fieldList)
                        {
                            // Example: "ID,ABS(PRICE)" gives "ID" quoted plus ABS("PRICE") AS
                            // PRICE; the column name is the text between "ABS(" and the first ")"
                            // in the field.
                            if (field.Contains("ABS("))
                            {
                                int absStart = field.IndexOf("ABS(");
                                int absEnd = field.IndexOf(")");
                                string absField = field.Substring(absStart + 4, absEnd - absStart - 4);
                                selectFields = selectFields + "ABS(\"" + absField + "\") AS " + absField + ",";
                            }
                            else
                            {
                                selectFields = selectFields + "\"" + field + "\",";
                            }
                        }
                        // Drops the trailing comma left by the loop.
                        selectFields = selectFields.Remove(selectFields.Length - 1);
                    }
                }
                else
                {
                    selectFields = sqlExpresssion;
                }
            }
            catch (Exception Ex)
            {
                LogManager.LogFactory.GetLogger(GetType()).ErrorFormat("ERROR: SelectSpecifiFields : {0}: {1}", new object[] { Ex.GetType().Name, Ex.Message });
                GenericServiceLog.Fatal("Exception in TorrozaService:SelectSpecificFields()", Ex);
            }

            return selectFields;
        }

        /// <summary>
        /// Rewrites columns already present in the expression so that each one named in fields is
        /// read through ABS, keeping its name as alias. Example: with fields PRICE, the text
        /// "ID","PRICE" FROM T becomes "ID",ABS("PRICE") AS PRICE FROM T. Everything before the
        /// first double quote, such as SELECT, is cut off first.
        /// </summary>
        public string SelectAbsoluteFields(string sqlExpresssion, string fields)
        {
            try
            {
                // Here the quote search sits inside the try: with no quote the original expression
                // is returned unchanged, and a validation failure returns the already trimmed
                // expression without any ABS changes.
                int firstQuote = sqlExpresssion.IndexOf("\"");
                sqlExpresssion = sqlExpresssion.Substring(firstQuote, sqlExpresssion.Length - firstQuote);

                if (fields != null)
                {
                    if (fields.Contains(" ") || !Regex.IsMatch(fields, @"^[\w,()]*$"))
                        throw new Exception("Invalid specified fields");

                    if (!fields.IsEmpty())
                    {
                        string[] fieldList = fields.Split(new char[] { ',' });
                        foreach (string field in fieldList)
                        {
                            string quotedField = "\"" + field + "\"";
                            string absField = "ABS(\"" + field + "\") AS " + field;
                            sqlExpresssion = sqlExpresssion.Replace(quotedField, absField);
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                TypeSerializer.Print("ERROR: SelectSpecifiFields : {0}: {1}", new object[] { Ex.GetType().Name, Ex.Message });
                GenericServiceLog.Fatal("Exception in TorrozaService:SelectAbsoluteFields()", Ex);
            }

            return sqlExpresssion;
        }

        /// <summary>
        /// Adds one row per list item, filling each column from the matching [DataMember] property.
        /// Column names are derived as in ToDataTable (Alias name, else the upper-cased member
        /// name), so the table must come from ToDataTable of the item's runtime type, or the name
        /// lookup throws. Null property values are skipped and leave the column's default.
        /// </summary>
        public void AddRowsToDataTable<T>(DataTable TargetTable, List<T> ListToInsert)
        {
            try
            {
                foreach (T item in ListToInsert)
                {
                    DataRow row = TargetTable.NewRow();
                    MemberInfo[] Properties = item.GetType().GetMembers();
                    string memberInfoName;
                    for (int i = 0; i < Properties.Length; i++)
                    {
                        // Only members carrying [DataMember] are copied, and they are cast to
                        // PropertyInfo, so every such member must be a property.
                        DataMemberAttribute attribInfo = (DataMemberAttribute)Attribute.GetCustomAttribute(Properties[i], typeof(DataMemberAttribute));
                        if (attribInfo != null)
                        {
                            AliasAttribute aliasInfo = (AliasAttribute)Attribute.GetCustomAttribute(Properties[i], typeof(AliasAttribute));
                            if (aliasInfo != null)
                                memberInfoName = aliasInfo.Name;
                            else
                                memberInfoName = Properties[i].Name.ToUpper();

                            if (((PropertyInfo)Properties[i]).GetValue(item) != null)
                                row[memberInfoName] = ((PropertyInfo)Properties[i]).GetValue(item);  //adds the value in the list to the row
                        }
                    }

                    TargetTable.Rows.Add(row);  // table row added to table

                }
            }
            catch (Exception Ex)
            {
                // Errors are printed and passed on, so a bulk insert of a partial table fails.
                TypeSerializer.Print("ERROR: AddRowsToDataTable : {0}: {1}", new object[] { Ex.GetType().Name, Ex.Message });
                throw;
            }
        }

        /// <summary>
        /// Returns false instead of throwing when the copy fails; the error goes only to the
        /// console in red, not to GenericServiceLog.
        /// </summary>
        public bool BulkInsertDatatableDataTable(DataTable TableToInsert)
        {
            bool isSuccessfull = true;

            try
            {
                BulkInsert(TableToInsert);
            }
            catch (Exception Ex)
            {
                isSuccessfull = false;

                Console.ForegroundColor = ConsoleColor.Red;
                TypeSerializer.Print("ERROR: BulkInsert {0}: InsertDatatableDataTable {1}: {2}", new object[] { TableToInsert.TableName, Ex.GetType().Name, Ex.Message });
                Console.ResetColor();
            }

            return isSuccessfull;
        }

        /// <summary>
        /// Only the connection string is read from Db; SqlBulkCopy opens its own connection from
        /// it. No column mappings are set, so columns are matched by position, and the DataTable's
        /// column order must match the destination table named by TableName.
        /// </summary>
        public void BulkInsert(DataTable TableToInsert)
        {
            using (var bulkCopy = new SqlBulkCopy(this.Db.ConnectionString))
            {
                bulkCopy.DestinationTableName = TableToInsert.TableName;
                bulkCopy.WriteToServer(TableToInsert);
            }

        }

        /// <summary>
        /// Builds the schema from ClassType, fills it from ListToInsert, then copies it to the
        /// table named by ClassType's Alias. Any failure yields false and is logged both to the
        /// console and to GenericServiceLog.
        /// </summary>
        public virtual bool BulkInsert<T>(Type ClassType, List<T> ListToInsert, string TableName)
        {
            bool IsSuccessfull = true;

            try
            {
                //We will use a DataTable to assist with our insert
                System.Data.DataTable DataTableToInsert;

                // Add columns to it
                DataTableToInsert = ToDataTable(ClassType);

                // Add row to it
                AddRowsToDataTable<T>(DataTableToInsert, ListToInsert);
                                
                IsSuccessfull = BulkInsertDatatableDataTable(DataTableToInsert);
               
            }
            catch (Exception Ex)
            {
                IsSuccessfull = false;

                Console.ForegroundColor = ConsoleColor.Red;
                TypeSerializer.Print("ERROR: BulkInsert {0}: {1}", new object[] { Ex.GetType().Name, Ex.Message });
                Console.ResetColor();
                GenericServiceLog.ErrorFormat("ERROR: BulkInsert {0}: {1}", new object[] { Ex.GetType().Name, Ex.Message });
            }

            return IsSuccessfull;
        }		

        /// <summary>
        /// Derives an empty DataTable schema from a class. The table name is the class's [Alias]
        /// name (the last one found, or empty without one), and each [DataMember] property becomes
        /// a column. On any error it logs and returns an unnamed table with no columns.
        /// </summary>
        public DataTable ToDataTable(Type ClassType)
        {
            try
            {
                string TableName = "";

                Attribute[] attrs = Attribute.GetCustomAttributes(ClassType);  // Reflection.

                foreach (Attribute attr in attrs)
                {
                    if (attr is AliasAttribute)
                    {
                        var a = (AliasAttribute)attr;
                        TableName = a.Name;

                    }

                }
                // Create table 
                var TargetTable = new DataTable(TableName);
                MemberInfo[] Properties = ClassType.GetMembers();


                for (int i = 0; i < Properties.Length; i++)
                {
                    DataMemberAttribute attribInfo = (DataMemberAttribute)Attribute.GetCustomAttribute(Properties[i], typeof(DataMemberAttribute));
                    if (attribInfo != null)
                    {
                        //converting properties to data columns
                        DataColumn dc = new DataColumn();

                        //get property type
                        Type PropertyType = ((PropertyInfo)(Properties[i])).PropertyType;
                        // DataColumn does not accept Nullable<T> as its type, so the underlying
                        // type is used; a property of type int? becomes an Int32 column.
                        if (PropertyType.IsGenericType && PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                            dc.DataType = PropertyType.GetGenericArguments()[0];
                        else
                            dc.DataType = PropertyType;

                        // get alias
                        AliasAttribute aliasInfo = (AliasAttribute)Attribute.GetCustomAttribute(Properties[i], typeof(AliasAttribute));
                        if (aliasInfo != null)
                        {
                            dc.ColumnName = aliasInfo.Name;
                        }
                        else
                        {
                            dc.ColumnName = Properties[i].Name.ToUpper();
                        }

                        // add the datacolumn to datatable structure
                        TargetTable.Columns.Add(dc);
                    }
                }

                return TargetTable;
            }
            catch (Exception Ex)
            {
                GenericServiceLog.Fatal("ERROR: ToDataTable", Ex);

                return new DataTable();
            }
        }
        /// <summary>
        /// Creates a companion table named after the class's table with the suffix _VHA and returns
        /// that name, even when the CREATE failed, since failures are only logged. Example: alias
        /// ORDERS with an int? ID and a string NAME produces CREATE TABLE ORDERS_VHA( [ID] int ,
        /// [NAME] nvarchar(50) ), with a newline before each column.
        /// </summary>
        public string CreateBulkTableFromDataTable(Type ClassType)
        {
            string CreateSql = "";
            DataTable DataTableToInsert = ToDataTable(ClassType);
            string tableName = DataTableToInsert.TableName + "_VHA";

            try
            {
                CreateSql = "CREATE TABLE " + tableName + "(";

                for (int i = 0; i < DataTableToInsert.Columns.Count; i++)
                {
                    CreateSql = CreateSql + "\n [" + DataTableToInsert.Columns[i].ColumnName + "] ";

                    // Types are matched by name. Strings always become nvarchar(50), and any other
                    // type becomes nvarchar(MaxLength), or nvarchar(max) when no length is set.
                    if (DataTableToInsert.Columns[i].DataType.ToString().Contains("System.Int32"))
                        CreateSql = CreateSql + " int ";

                    else if (DataTableToInsert.Columns[i].DataType.ToString().Contains("System.DateTime"))
                        CreateSql = CreateSql + " datetime ";

                    else if (DataTableToInsert.Columns[i].DataType.ToString().Contains("System.Double"))
                        CreateSql = CreateSql + " float ";

                    else if (DataTableToInsert.Columns[i].DataType.ToString().Contains("System.Int64"))
                        CreateSql = CreateSql + " bigint ";

                    else if (DataTableToInsert.Columns[i].DataType.ToString().Contains("System.Boolean"))
                        CreateSql = CreateSql + " bit ";

                    else if (DataTableToInsert.Columns[i].DataType.ToString().Contains("System.String"))
                        CreateSql = CreateSql + " nvarchar(50) ";

                    else
                        CreateSql = CreateSql + " nvarchar(" + (DataTableToInsert.Columns[i].MaxLength < 0 ? "max" : DataTableToInsert.Columns[i].MaxLength.ToString()) + ") ";

                    // Columns built by ToDataTable keep DataColumn's defaults (no auto-increment,
                    // nulls allowed), so for them neither IDENTITY nor NOT NULL is emitted.
                    if (DataTableToInsert.Columns[i].AutoIncrement)
                        CreateSql = CreateSql + " IDENTITY(" + DataTableToInsert.Columns[i].AutoIncrementSeed.ToString() + "," + DataTableToInsert.Columns[i].AutoIncrementStep.ToString() + ") ";

                    if (!DataTableToInsert.Columns[i].AllowDBNull)
                        CreateSql = CreateSql + " NOT NULL ";

                    // Each column ends with a comma; after the loop the final one is swapped for
                    // the closing parenthesis.
                    CreateSql = CreateSql + ",";
                }
                // remove last comma, add brackets ad create table

                CreateSql = CreateSql.Substring(0, CreateSql.Length - 1) + ")";

                Db.ExecuteNonQuery(CreateSql);

            }

            catch (Exception Ex)
            {
                GenericServiceLog.ErrorFormat("ERROR: CreateBulkTableFromDataTable {0}: {1}", new object[] { Ex.GetType().Name, Ex.Message });
            }

            return tableName;

        }

        /// <summary>
        /// Logs truncation errors to the console and GenericServiceLog and does not rethrow; call
        /// TruncateTableImpl to let the caller see the failure.
        /// </summary>
        public void TruncateTable (string tableName)
        {
            try
            {
                TruncateTableImpl(tableName);
            }
            catch (Exception Ex)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                TypeSerializer.Print("ERROR: TruncateTable : {0}: {1}", new object[] { Ex.GetType().Name, Ex.Message });
                Console.ResetColor();
                GenericServiceLog.ErrorFormat("ERROR: TruncateTable : {0}: {1}", new object[] { Ex.GetType().Name, Ex.Message });
            }
        }

        /// <summary>
        /// The table name is inserted into the SQL text exactly as given, so it must already be a
        /// valid identifier as written.
        /// </summary>
        public void TruncateTableImpl(string tableName)
        {
            string truncateSql = "TRUNCATE TABLE " + tableName + ";";

            Db.ExecuteNonQuery(truncateSql);
        }
        
        /// <summary>
        /// Drops the named table, logging instead of throwing on failure; it pairs with the name
        /// returned by CreateBulkTableFromDataTable.
        /// </summary>
        public void DropBulkTableFromDataTable(string TableName)
        {
            string dropSql = "";

            try
            {

                dropSql = "DROP TABLE " + TableName + ";";

                Db.ExecuteNonQuery(dropSql);
            }
            catch (Exception Ex)
            {
                GenericServiceLog.ErrorFormat("ERROR: DropBulkTableFromDataTable {0}: {1}", new object[] { Ex.GetType().Name, Ex.Message });
            }

        }

        // --------------------------------------
        // REDIS - CENTRAL CACHE
        // -------------------------
        
        public static bool UseRedisCache_GET = false;
        
        /// <summary>
        /// These static flags apply to every instance in the process. While UseRedisCache_GET is
        /// false, each CacheGet returns default(T) or null without contacting Redis, and
        /// UseRedisCache_UPDATE gates CacheUpdate and CacheDrop.
        /// </summary>
        public static bool UseRedisCache_UPDATE = true;

        /// <summary>
        /// Writes the object into a Redis hash under its lower-cased URN, then tells channel
        /// subscribers that its id changed. A null input or a disabled flag returns at once; Redis
        /// or serialization errors are logged and swallowed, and the input is returned unchanged in
        /// every case.
        /// </summary>
        public T CacheUpdate<T>(T cacheThis, bool updateOnlyEditedFields = false)
        {
            if (!UseRedisCache_UPDATE)
                return cacheThis;

            if (cacheThis == null)
                return cacheThis;

            // to cache and notifypush event for each clients
            try
            {
                // These scope settings apply only inside this using block and shape the ToJson
                // call below: null properties are left out, names keep their case, dates are ISO
                // 8601 and no type info is emitted.
                using (var scope = JsConfig.BeginScope())
                {
                    scope.IncludeNullValues = false;
                    scope.EmitCamelCaseNames = false;
                    scope.DateHandler = DateHandler.ISO8601;
                    scope.TryToParsePrimitiveTypeValues = true;
                    scope.ExcludeTypeInfo = true;
                    scope.TimeSpanHandler = TimeSpanHandler.StandardFormat;

                    using (var rc = RedisManager.GetClient())
                    {
                        // Example: an Order whose id is AB1 is stored under urn:order:ab1
                        // (ServiceStack's urn:{type}:{id} form, lower-cased), and the notification
                        // goes to channel order with data ab1.
                        var urn = IdUtils.ToUrn(cacheThis).ToLowerInvariant();
                        // A partial update writes only the ChangedProperties of an
                        // TorrozaBaseType. Otherwise every serialized field is written. Hash
                        // fields that are not written keep their earlier values.
                        if (updateOnlyEditedFields
                            && null != (cacheThis as TorrozaBaseType))
                        {
                            var editedFields = (cacheThis as TorrozaBaseType).ChangedProperties;
                            foreach (string field in editedFields)
                            {
                                rc.SetEntryInHash(urn, field, ReflectionUtility.GetPropertyValueString(cacheThis, field));
                            }
                        }
                        else
                        {
                            // The object is serialized and read back as a flat string dictionary,
                            // one hash field per top-level property. Because nulls are omitted, a
                            // property set to null leaves its old hash field in place.
                            rc.SetRangeInHash(urn, Extensions.ToJson(cacheThis).FromJson<Dictionary<string, string>>());
                        }
                        NotifyCacheUpdate(rc, new MinionDispatchRequest {  idOnly = true, channel = typeof(T).Name.ToLowerInvariant(), data = IdUtils.GetId<T>(cacheThis).ToStringNotnull().ToLowerInvariant() });
                    }
                }
               
            }
            catch (Exception ex)
            {
                
                if (GenericServiceLog != null)
                    GenericServiceLog.Error("TorrozaService::CacheUpdate<T> Exception " + cacheThis.ToStringNotnull(), ex);
                
                // cache update shouldn't affect main business flow
            }

           
            return cacheThis;
        }

        /// <summary>
        /// Caches each element in turn through the single-object overload, which catches its own
        /// errors, so one failing element does not stop the rest. A null list is returned as is.
        /// </summary>
        public List<T> CacheUpdate<T>(List<T> cacheThis, bool updateOnlyEditedFields = false)
        {
            if (!UseRedisCache_UPDATE)
                return cacheThis;

            // to cache and notifypush event for each clients
            try
            {
                if (cacheThis != null)
                {
                    foreach (T elem in cacheThis)
                    {
                        this.CacheUpdate<T>(elem, updateOnlyEditedFields);
                    }
                }

            }
            catch (Exception ex)
            {
                if (GenericServiceLog != null)
                    GenericServiceLog.Error("TorrozaService::CacheUpdate<T> LIST Exception", ex);
                
                // cache update shouldn't affect main business flow
            }

            return cacheThis;
        }

        /// <summary>
        /// Deletes the entry by lower-cased id when updates are enabled and id has a value; unlike
        /// CacheUpdate, it sends no subscriber notification.
        /// </summary>
        public void CacheDrop<T>(string id)
        {
            if (!UseRedisCache_UPDATE)
                return;

            if (!id.HasValue()) return;

            // to cache and notifypush event for each clients
            try
            {
                using (var rc = RedisManager.GetClient())
                {
                    rc.DeleteById<T>(id.ToLowerInvariant());
                }

            }
            catch (Exception ex)
            {
                if (GenericServiceLog != null)
                    GenericServiceLog.Error("TorrozaService::CacheDrop<T> Exception :: " + id, ex);
                // cache update shouldn't affect main business flow
            }
        }

        /// <summary>
        /// Looks up one object by id, first under the lower-cased URN and, only when that key is
        /// absent, under the id as given. For a found key the stored type decides the read: a hash
        /// is read through GetFromHash and a string key through GetById. Any other type, or an
        /// object whose id does not match, is a miss returning default(T), and errors are logged
        /// and also give default(T).
        /// </summary>
        public T CacheGet<T>(string id)
        {
            if (!UseRedisCache_GET)
                return default(T);

            try
            {
                if (id.HasValue())
                {
                    using (var rc = RedisManager.GetClient())
                    {
                        string lowerId = id.ToLowerInvariant();
                        if (rc.ContainsKey(IdUtils.CreateUrn<T>(lowerId)))
                        {
                            RedisKeyType keyType = rc.GetEntryType(IdUtils.CreateUrn<T>(lowerId));
                            if (keyType == RedisKeyType.Hash)
                            {
                                T result = rc.GetFromHash<T>(lowerId);
                                // A hash hit is accepted when the stored id matches ignoring case,
                                // but the string branch needs an exact match with the lower-cased
                                // id. For id AB1 with a stored id of AB1, the hash branch compares
                                // ab1 with ab1 and hits, while the string branch compares AB1 with
                                // ab1 and misses.
                                if (null != result && IdUtils.GetId<T>(result).ToStringNotnull().ToLowerInvariant() == lowerId)
                                    return result;
                            }
                            else if (keyType == RedisKeyType.String)
                            {
                                T result = rc.GetById<T>(lowerId);
                                if (null != result && IdUtils.GetId<T>(result).ToStringNotnull().HasValue() && IdUtils.GetId<T>(result).ToString() == lowerId)
                                    return result;
                            }
                            return default(T);   // miss
                        }

                        if (rc.ContainsKey(IdUtils.CreateUrn<T>(id)))
                        {
                            RedisKeyType keyType = rc.GetEntryType(IdUtils.CreateUrn<T>(id));
                            if (keyType == RedisKeyType.Hash)
                            {
                                T result = rc.GetFromHash<T>(id);
                                if (null != result && IdUtils.GetId<T>(result).ToStringNotnull().ToLowerInvariant() == id)
                                    return result;
                            }
                            else if (keyType == RedisKeyType.String)
                            {
                                T result = rc.GetById<T>(id);
                                if (null != result && IdUtils.GetId<T>(result).ToStringNotnull().HasValue() && IdUtils.GetId<T>(result).ToString() == id)
                                    return result;
                            }
                            return default(T);   // miss
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (GenericServiceLog != null)
                    GenericServiceLog.Error("SecuritiesQuoteService::Exception while using in CacheGet<T>", ex);

                // cache update shouldn't affect main business flow
            }

           
            return default(T);   // miss
        }

        /// <summary>
        /// Returns a list with the same order and length as ids, holding default(T) at each miss.
        /// It returns null, not an empty list, when reads are disabled, when ids is null or empty,
        /// or when an error occurs. Each id goes through the single-id CacheGet, which opens its
        /// own Redis client.
        /// </summary>
        public List<T> CacheGet<T>(List<string> ids)
        {
            if (!UseRedisCache_GET)
                return null;

            try
            {
                if (ids != null && ids.Count > 0)
                {
                    using (var rc = RedisManager.GetClient())
                    {
                        List<T> results = new List<T>(ids.Count);

                        foreach (string id in ids)
                        {
                            results.Add(this.CacheGet<T>(id));
                        }

                        return results;
                    }
                }
            }
            catch (Exception ex)
            {
                if (GenericServiceLog != null)
                    GenericServiceLog.Error("SecuritiesQuoteService::Exception while using in CacheGetList<T>", ex);
            }
            
            return null;
        }

        /// <summary>
        /// Pushes a change notice to each subscriber registered in the set minions:{channel}; with
        /// no subscribers nothing is written. In id-only mode the id is added to each subscriber's
        /// own key. Otherwise the data is stored once under a numbered message key, and only that
        /// number is pushed to each subscriber.
        /// </summary>
        public void NotifyCacheUpdate(IRedisClient redis, MinionDispatchRequest request)
        {
            if (request == null)
                return;

            try
            {
                HashSet<string> subscribers = redis.GetAllItemsFromSet("minions:{0}".Fmt(request.channel));
                if (subscribers != null && subscribers.Count > 0)
                {

                    if (request.idOnly)
                    {
                        string myDataIdStr = request.data.ToStringNotnull();
                        foreach (string subscriberClientIdStr in subscribers)
                        {
                            // Example: channel order and subscriber c1 give the key
                            // minions:order:c1. For lists and sets the id is added only if not
                            // already present, a missing key becomes a new list holding it, and
                            // hash, sorted-set and string keys are left alone.
                            string minionClientMsgEventStr = "minions:{0}:{1}".Fmt(request.channel, subscriberClientIdStr);
                            RedisKeyType keyType =  redis.GetEntryType(minionClientMsgEventStr);
                            switch (keyType)
                            {
                                    
                                case RedisKeyType.Hash:
                                    break;
                                case RedisKeyType.List:
                                    if (redis.Lists[minionClientMsgEventStr] == null || (redis.Lists[minionClientMsgEventStr] != null && !redis.Lists[minionClientMsgEventStr].Contains(myDataIdStr)))
                                        redis.AddItemToList(minionClientMsgEventStr, request.data);
                                    break;
                                case RedisKeyType.None:
                                    redis.AddItemToList(minionClientMsgEventStr, request.data);
                                    break;
                                case RedisKeyType.Set:
                                    if (redis.Sets[minionClientMsgEventStr] == null || (redis.Sets[minionClientMsgEventStr] != null && !redis.Sets[minionClientMsgEventStr].Contains(myDataIdStr)))
                                        redis.Sets[minionClientMsgEventStr].Add(myDataIdStr);
                                    break;
                                case RedisKeyType.SortedSet:
                                    break;
                                case RedisKeyType.String:
                                    break;
                            }

                        }
                    }
                    else
                    {
                        // IF NOT idOnly - each subscriber must receive new content cache!!

                        var msgId = redis.Increment("minions:{0}:nextid".Fmt(request.channel),1).ToString();

                        // Message numbers come from incrementing minions:{channel}:nextid, so the
                        // first message on channel order is stored as minions:order:msgs:1 and 1
                        // is pushed to every subscriber list. Timeout.InfiniteTimeSpan stores the
                        // message without expiry; any other expires value sets a time-to-live.
                        if (request.expires == Timeout.InfiniteTimeSpan)
                            redis.SetEntry("minions:{0}:msgs:{1}".Fmt(request.channel, msgId), request.data);
                        else
                            redis.SetEntry("minions:{0}:msgs:{1}".Fmt(request.channel, msgId), request.data, request.expires);


                        foreach (string subscriberClientIdStr in subscribers)
                        {

                            string subscriberUrn = "minions:{0}:{1}".Fmt(request.channel,subscriberClientIdStr);
                            redis.PushItemToList(subscriberUrn, msgId);
                            
                        }

                    }
                }
                subscribers = null;
            }
            catch (Exception ex)
            {
                if (GenericServiceLog != null)
                    GenericServiceLog.Error("TorrozaService::NotifyCacheUpdate Exception :: " + request.ToStringNotnull(), ex);

                // cache update shouldn't affect main business flow
            }
        }   











        /// <summary>
        /// Uses the type's own name as the registration name, for example OrderService when T is
        /// OrderService.
        /// </summary>
        public static T TorrozaResolve<T>(bool resolveInstanceByName = false) => 
            TorrozaResolve<T>(typeof(T).Name, resolveInstanceByName);

        /// <summary>
        /// Without resolveInstanceByName this is a plain container lookup by type. With it, the
        /// lookup tries the name as given (or the type name when name is empty), then its
        /// lower-case form, then the unnamed registration, and returns null when none resolves.
        /// Example: the name OrderService is tried as OrderService and then as orderservice.
        /// </summary>
        public static T TorrozaResolve<T>(string name, bool resolveInstanceByName = false)
        {
            if (!resolveInstanceByName)
                return ServiceStack.ServiceStackHost.Instance.Container.TryResolve<T>();

            string synonyms = name.HasValue() ? name : typeof(T).Name;
            
            T service = ServiceStack.ServiceStackHost.Instance.Container.TryResolveNamed<T>(synonyms);
            if (null != service) return service;
            
            service = ServiceStack.ServiceStackHost.Instance.Container.TryResolveNamed<T>(synonyms.ToLowerInvariant());
            if (null != service) return service;
            
            service = ServiceStack.ServiceStackHost.Instance.Container.TryResolve<T>();
            // Only TorrozaService types are registered under the name, so later named lookups
            // for them resolve on the first try, each to a new instance.
            if (null != service && service is TorrozaService)
            {
                ServiceStack.ServiceStackHost.Instance.Container.Register<T>(synonyms, c => c.TryResolve<T>());
            }

            return service;
        }

        
        
        // --------------------------------------
        // CACHE
        // -------------------------
        public T CacheTouch<T>(string key, TimeSpan expire, Func<T> factory)
        {
            // On a miss the factory supplies the value, and any non-null result is written back
            // with the full expire, so each hit also pushes the expiry out: with a 5-minute
            // expire, a hit at minute 4 keeps the entry until minute 9. For a non-nullable value
            // type ret is never null, so a miss stores default(T) and the factory is not called.
            T ret = Cache.Get<T>(key);
            if (ret == null)
            {
                if (factory != null)
                    ret = factory();
                else
                    ret = default(T);
            }

            if (ret != null)
                Cache.Set<T>(key, ret, expire);

            return ret;
        }

        public T CacheTouch<T>(string key, TimeSpan expire, T defaultValue = default(T))
        {
            // Same sliding refresh, but a miss stores defaultValue when it is non-null, so the
            // default then stays cached like a real value.
            T ret = Cache.Get<T>(key);
            if (ret == null)
                ret = defaultValue;

            if (ret != null)
                Cache.Set<T>(key, ret, expire);

            return ret;
        }


        // --------------------------------------
        // NOTIFY LONG POLLING
        // -------------------------
        public void NotifyChannel(object poco) =>
            NotifyChannel(new NotifyPayload { channel = poco.GetType().Name.ToLowerInvariant(), payload = poco });

        /// <summary>
        /// The shorthand forms wrap data in a NotifyPayload, whose constructor stamps the time. The
        /// object-only form above uses the lower-cased runtime type name as the channel, so an
        /// Order instance goes to channel order.
        /// </summary>
        public void NotifyChannel(string channel, object data) =>
            NotifyChannel(new NotifyPayload { channel = channel, payload = data });
        
        /// <summary>
        /// Sends the whole payload, channel and timestamp included, as the message on
        /// payload.channel; ServerEvents must be set first.
        /// </summary>
        public void NotifyChannel(NotifyPayload payload) => 
            ServerEvents.NotifyChannel(payload.channel, (object)payload);

        protected string SanitizeIP(string ip)
        {
            return ip == "::1" ? "127.0.0.1" : ip.ToStringNotnull();
        }


        /// <summary>
        /// Returns true when the query string has the key, compared case-insensitively, so field id
        /// matches ?ID=5. The value is not checked, and without a current request there is no
        /// match.
        /// </summary>
        public bool HasField(string field) 
        {
            if (Request == null || !Request.QueryString.HasKeys()) return false;

            return Request.QueryString.AllKeys.Map(a => a.ToUpperInvariant()).Contains(field.ToUpperInvariant());
        }

        public string SwapImageUrl(string url, MediaType media = MediaType.Image)
        {
            if (url.HasValue())
            {
                string mUrl = HostContext.Config.WebHostUrl + (media == MediaType.Image ? imgapi : vidapi) 
                             + url.Replace("http://", "").Replace("https://", "https:/").UrlEncode();
                
                if (media == MediaType.Video) // replace /url/ with /wrap/ for Youtube iframe and Facebook cdn / others oembed card embed compatibility
                {
                    if (mUrl.Contains("youtube.") || mUrl.Contains("fbcdn") || mUrl.Contains("vine.co")) mUrl = mUrl.Replace("/url/", "/wrap/");
                }

                return mUrl;
            }
            else return "";
        }

        /// <summary>
        /// imgapi matches the ImageURLRequest route /api/images/url/{url*}, whose wildcard receives
        /// the rewritten address.
        /// </summary>
        private const string imgapi = "/api/images/url/";
        private const string vidapi = "/api/video/url/";

    }

    /// <summary>
    /// Envelope sent by NotifyChannel. Its timestamp is set in local time at construction in
    /// yyyyMMdd HH:mm:ss.fff form, so the time part reads like 14:05:09.123.
    /// </summary>
    public class NotifyPayload
    {
        public string channel { get; set; }
        public string timestamp { get; set; }
        public object payload { get; set; }

        public NotifyPayload()
        {
            this.timestamp = DateTime.Now.ToString("yyyyMMdd HH:mm:ss.fff");
        }
    }
}
