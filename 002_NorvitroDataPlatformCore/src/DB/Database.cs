/*
 * Wraps one SQL Server connection that the constructor opens, retrying until it succeeds or gives
 * up, and that Dispose closes. Each execute method builds a short-lived SqlCommand on that shared
 * connection and adds any caller parameters. Any failure is rethrown as a plain Exception whose
 * message starts with "Failed to execute sql command: ". The *Transaction variants attach a
 * transaction. One overload begins and commits its own, while the others take one from
 * GetTransaction, which the caller must commit or roll back. While such a transaction is pending,
 * commands on this connection need it attached, so calls made without it fail until it ends.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace Norvitro.DataPlatform.Core.DB
{
	/// <summary>
	/// The Database should be created inside a using statement to ensure the sql connection closure
	/// </summary>
    [Obsolete("Not used anymore")]
	public class Database : IDisposable
	{
        /// <summary>
        /// Owned by this instance and null after Dispose, so from then on GetConnection returns
        /// null and every execute method fails.
        /// </summary>
        protected SqlConnection _Connection;
    
        public Database(string connectionString)
		{
                _Connection = new SqlConnection(connectionString);

                bool isOpen = false;
                int i = 0;
                int imax = 12;
                // The post-increment lets i pass the test as 0 through 11, so at most 12 attempts
                // are made. With the 5 second wait after each failure, a server that never answers
                // costs about a minute of sleeping, plus each Open's own timeout, before the throw
                // below.
                while (!isOpen && i++ < imax)
                {
                    try
                    {
                        _Connection.Open();

                        isOpen = true;
                    }
                    catch(Exception ex)
                    {
                        // Only the message reaches the console; the exception itself is dropped
                        // and the loop tries again.
                        Console.WriteLine("Failed to open a connection to the database (" + _Connection.DataSource + "): " + ex.Message);
                        Thread.Sleep(TimeSpan.FromSeconds(5));
                    }
                }

                if (!isOpen)
                {
                    throw new InvalidOperationException("Unable to connect to SQL server");
                }
		}
        public void Dispose()
        {
            // The null check makes repeated Dispose calls harmless.
            if (_Connection != null)
            {
                _Connection.Close();
                _Connection.Dispose();
                _Connection = null;
            }
        }

        public SqlConnection GetConnection()
        {
            return _Connection;
        }
        
		/// <summary>
		/// Runs a statement that returns no rows. A null timeout keeps the command's default.
		/// parameters must not be null, so pass an empty sequence when there are none. A
		/// SqlParameter can belong to only one command's collection, so pass fresh instances on
		/// each call.
		/// </summary>
		public void ExecuteNonQuery(string sql, IEnumerable<SqlParameter> parameters, int? timeout = null)
		{
			try
			{
				using (SqlCommand command = new SqlCommand(sql, _Connection))
				{
                    if (timeout != null)
                        command.CommandTimeout = timeout.Value;
					foreach (var parameter in parameters)
					{
						command.Parameters.Add(parameter);
					}

					command.ExecuteNonQuery();
				}
			}
			catch (Exception ex)
			{
				throw new Exception("Failed to execute sql command: " + ex.Message);
			}
		}

        public void ExecuteNonQueryTransaction(string sql, IEnumerable<SqlParameter> parameters)
        {
            // The transaction starts before the try so that the catch can always roll it back.
            // ReadCommitted is fixed here, and the commit happens only after ExecuteNonQuery has
            // succeeded.
            SqlTransaction transaction = _Connection.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                using (SqlCommand command = new SqlCommand(sql, _Connection))
                {
                    command.Transaction = transaction;

                    foreach (var parameter in parameters)
                    {
                        command.Parameters.Add(parameter);
                    }

                    command.ExecuteNonQuery();

                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                transaction.Rollback();

                throw new Exception("Failed to execute sql command: " + ex.Message);
            }
        }

        /// <summary>
        /// Joins a transaction that the caller owns, such as one from GetTransaction. Nothing here
        /// commits or rolls back, so on failure the caller decides what happens to the work already
        /// done in it.
        /// </summary>
        public void ExecuteNonQueryTransaction(string sql, IEnumerable<SqlParameter> parameters, SqlTransaction existingTransaction)
        {
            try
            {
                using (SqlCommand command = new SqlCommand(sql, _Connection))
                {
                    command.Transaction = existingTransaction;

                    foreach (var parameter in parameters)
                    {
                        command.Parameters.Add(parameter);
                    }

                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to execute sql command: " + ex.Message);
            }
        }
            
            
        /// <summary>
        /// Returns the first column of every row. The (T) cast unboxes, so T must be the column's
        /// exact CLR type: an int column read as List&lt;long&gt; fails. A NULL (DBNull) value also
        /// fails unless T can hold it, as object can.
        /// </summary>
        public List<T> ExecuteSelectList<T>(string sql)
        {
            try
            {
                using (SqlCommand command = new SqlCommand(sql, _Connection))
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    var results = new List<T>();

                    while (reader.Read())
                    {
                        results.Add((T)reader[0]);
                    }

                    return results;
                    
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to execute sql command: " + ex.Message);
            }
        }

        public List<T> ExecuteSelectListTransaction<T>(string sql, SqlTransaction transaction)
        {
            try
            {
                using (SqlCommand command = new SqlCommand(sql, _Connection))
                {
                    command.Transaction = transaction;

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        var results = new List<T>();

                        while (reader.Read())
                        {
                            results.Add((T)reader[0]);
                        }

                        return results;

                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to execute sql command: " + ex.Message);
            }
        }

        /// <summary>
        /// Like ExecuteSelectList, but it converts instead of unboxing, so smallint, bigint or
        /// decimal key columns also work. For example, a bigint 42 becomes int 42, while a value
        /// beyond int range throws and surfaces as the wrapped exception.
        /// </summary>
        public List<int> ExecuteSelectKeys(string sql)
        {
            try
            {
                using (SqlCommand command = new SqlCommand(sql, _Connection))
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    var results = new List<int>();

                    while (reader.Read())
                    {
                        results.Add(Convert.ToInt32(reader[0]));
                    }

                    return results;

                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to execute sql command: " + ex.Message);
            }
        }

        public List<int> ExecuteSelectKeysTransaction(string sql, SqlTransaction existingTransaction)
        {
            try
            {
                using (SqlCommand command = new SqlCommand(sql, _Connection))
                {
                    command.Transaction = existingTransaction;

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        var results = new List<int>();

                        while (reader.Read())
                        {
                            results.Add(Convert.ToInt32(reader[0]));

                        }

                        return results;

                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to execute sql command: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first column of the first row: null when there are no rows, and DBNull.Value
        /// when that cell is NULL.
        /// </summary>
        public object ExecuteScalar(string sql, IEnumerable<SqlParameter> parameters)
        {
            try
            {
                using (SqlCommand command = new SqlCommand(sql, _Connection))
                {
                    foreach (var parameter in parameters)
                    {
                        command.Parameters.Add(parameter);
                    }

                    return command.ExecuteScalar();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to execute sql command: " + ex.Message);
            }
        }

        public object ExecuteScalarTransaction(string sql, IEnumerable<SqlParameter> parameters, SqlTransaction existingTransaction)
        {
            try
            {
                using (SqlCommand command = new SqlCommand(sql, _Connection))
                {
                    command.Transaction = existingTransaction;

                    foreach (var parameter in parameters)
                    {
                        command.Parameters.Add(parameter);
                    }

                    return command.ExecuteScalar();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to execute sql command: " + ex.Message);
            }
        }

        /// <summary>
        /// Begins a transaction on the shared connection. The caller must pass it to the
        /// *Transaction methods and commit or roll it back. SQL Server connections do not support
        /// parallel transactions, so a second call before the first one ends fails.
        /// </summary>
        public SqlTransaction GetTransaction(IsolationLevel isolationLevel)
        {
            return _Connection.BeginTransaction(isolationLevel);
        }
        
	}
}
