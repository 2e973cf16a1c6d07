/*
 * Runs existence checks for databases and tables through a wrapped Database object, which this
 * class creates from a connection string and releases in Dispose.
 */
using System;
using System.Data.SqlClient;


namespace Norvitro.DataPlatform.Core.DB
{
    [Obsolete("Not used anymore")]
    public class DBInfo : IDisposable
    {
        private Database _db;

        public DBInfo(string connectionString)
        {
            _db = new Database(connectionString);
        }

        public void Dispose()
        {
            _db.Dispose();
        }

        public bool DBExists(string dbName)
        {
            var query = "SELECT CASE WHEN EXISTS((SELECT TOP 1 NAME FROM [dbo].[sysdatabases] where name=@DBName)) then 1 else 0 end";
            var parameters = new[] { new SqlParameter("@DBName", dbName) };
            var result = this._db.ExecuteScalar(query, parameters);
            // The CASE expression yields an int of 1 or 0, so unboxing to int matches it.
            return (int)result == 1;
        }

        public bool TableExists(string tableName)
        {
            // Matches on table name only, so a table with that name in any schema counts.
            var query = "SELECT CASE WHEN EXISTS((SELECT * FROM [information_schema].[tables] where table_name = @TableName)) then 1 else 0 end";
            var parameters = new[] { new SqlParameter("@TableName", tableName) };
            var result = this._db.ExecuteScalar(query, parameters);
            return (int)result == 1;
        }

        public bool TableExists(string tableName, string dbName)
        {
            // A database name can't be passed as a parameter, so it is placed between brackets
            // with each ] doubled, and null becomes an empty name.
            var query = string.Format("SELECT CASE WHEN EXISTS((SELECT * FROM [{0}].[information_schema].[tables] where table_name = @TableName)) then 1 else 0 end", (dbName ?? string.Empty).Replace("]", "]]"));
            var parameters = new[] { new SqlParameter("@TableName", tableName) };
            var result = this._db.ExecuteScalar(query, parameters);
            return (int)result == 1;
        }
    }
}
