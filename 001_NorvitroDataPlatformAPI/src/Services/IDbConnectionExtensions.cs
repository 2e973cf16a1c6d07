/*
 * Adds OrmLite helpers for SQL Server connections. AlterTable brings a table up to date with its
 * model by creating it or adding only the columns it lacks, and it reads the existing columns
 * through GetColumnNames and sp_columns. FromSql runs a caller-supplied query after IsSafe screens
 * it by keyword, and returns each row as a TorrozaExpandoString mapping column name to trimmed
 * text.
 */
using Norvitro.DataPlatform.API.Types;
using ServiceStack;
using ServiceStack.Logging;
using ServiceStack.OrmLite;
using ServiceStack.Text;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Norvitro.DataPlatform.API.Services
{
    public static class IDbConnectionExtensions
    {
        /// <summary>
        /// Gets the column names.
        /// </summary>
        /// <param name="db">The connection.</param>
        /// <param name="tableName">Name of the table.</param>
        /// <returns></returns>
        private static List<string> GetColumnNames(IDbConnection db, string tableName)
        {
            var columns = new List<string>();
            using (var cmd = db.CreateCommand())
            {
                // sp_columns is a SQL Server system procedure; the table name is sent as a
                // parameter, with null passed as DBNull.
                cmd.CommandText = "exec sp_columns @tableName";
                var tableNameParam = cmd.CreateParameter();
                tableNameParam.ParameterName = "@tableName";
                tableNameParam.Value = (object)tableName ?? DBNull.Value;
                cmd.Parameters.Add(tableNameParam);
                var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var columnOrdinal = reader.GetOrdinal("COLUMN_NAME");
                    // The procedure returns one row per column, and only COLUMN_NAME is read.
                    columns.Add(reader.GetString(columnOrdinal));
                }
                reader.Close();
            }
            return columns;
        }

        /// <summary>
        /// Alters the table.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="db">The database.</param>
        public static void AlterTable<T>(this IDbConnection db) where T : new()
        {
            var tableType = typeof(T);
            var modelDef = ModelDefinition<T>.Definition;

            // A missing table is created in full from the model, so no column comparison is
            // needed.
            if (!db.TableExists(modelDef.ModelName))
            {
                db.CreateTable<T>();
                return;
            }

            var columns = GetColumnNames(db, modelDef.ModelName);

            // List.Contains compares ordinally, so a column whose name differs only in letter case
            // counts as missing.
            var missingFields = ModelDefinition<T>.Definition
                .FieldDefinitions
                .Where(field => !columns.Contains(field.FieldName)).ToList();

            foreach (var missingField in missingFields)
            {
                var dialect = db.GetDialectProvider();
                var columnStatement = "";
                try
                {
                    // Only additions are made; existing columns are never dropped, renamed or
                    // retyped.
                    columnStatement = dialect.ToAddColumnStatement(tableType, missingField);
                    var alterTableLogKit = LogManager.LogFactory.GetLogger("alterdb");
                    alterTableLogKit.InfoFormat("Adding table column for field {1} in type {0}.", tableType.Name, missingField);
                    db.ExecuteSql(columnStatement);
                }
                catch (Exception ex)
                {
                    var alterTableLog = LogManager.LogFactory.GetLogger("alterdb");
                    // A failed column is logged with its statement and the loop goes on, so one
                    // bad field does not block the rest.
                    alterTableLog.Error("Exception adding table field {1} for type {0}. SQL [{2}]".Fmt(tableType.Name, missingField, columnStatement), ex);
                }
            }
        }

        /// <summary>
        /// Executes the sql and returns an norvitro expando string list.
        /// </summary>
        /// <param name="db">The database.</param>
        /// <param name="sql">The SQL.</param>
        /// <returns></returns>
        public static List<TorrozaExpandoString> FromSql(this IDbConnection db, string sql)
        {
            List<TorrozaExpandoString> result;
            // Empty SQL, or SQL that IsSafe rejects, returns an empty list without touching the
            // database.
            if (sql.HasValue() && IsSafe(sql))
            {
                var l = db.ExecLazy(cmd =>
                {
                    // A leading '[' marks a bare table name, so '[Orders]' runs as 'select * from
                    // [Orders]'.
                    cmd.CommandText = (sql[0] == '[' ? "select * from " + sql : sql);
                    var rows = new List<TorrozaExpandoString>();

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var row = new TorrozaExpandoString();
                            for (var i = 0; i < reader.FieldCount; i++)
                                row.Add(reader.GetName(i), reader[i].ToString().Trim());

                            rows.Add(row);
                        }
                    }

                    return rows;
                });
                // ToList runs the deferred command now, while the connection is in use.
                result = l.ToList();
            }
            else
            {
                result = new List<TorrozaExpandoString>();
            }
            return result;
        }

        /// <summary>
        /// Refuses SQL holding a statement that changes data or schema, whatever white space
        /// follows the keyword.
        /// </summary>
        private static bool IsSafe(string sql)
        {
            // Word boundaries stop keywords inside longer words from matching. A filter on the
            // word Deleted passes because 'delete' runs on into 'd', while a string literal
            // holding 'drop me' is refused. Matching ignores case.
            return !System.Text.RegularExpressions.Regex.IsMatch(sql, @"\b(drop|delete|update|insert|truncate|exec|execute|alter|create|merge)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
    }
}
