// Stand-in for Microsoft SQL Server: the SQLite store, one connection shared under a lock.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>The SQLite file behind the stand-in; one client connection at a time owns its transaction.</summary>
    internal sealed class SqlEngine
    {
        private const int LockTimeoutSeconds = 20;
        private readonly object sync = new object();
        private readonly string file;
        private SqliteConnection connection;
        private object owner;

        public SqlEngine(string file)
        {
            this.file = file;
        }

        public void Open()
        {
            connection = new SqliteConnection(String.Format("Data Source={0};Pooling=False", file));
            connection.Open();
            Query("PRAGMA synchronous=NORMAL", null);
            Query("CREATE TABLE IF NOT EXISTS __standin_procedures(name TEXT PRIMARY KEY COLLATE NOCASE, definition TEXT)", null);
        }

        public void Close()
        {
            lock (sync)
            {
                if (connection != null)
                {
                    connection.Dispose();
                    connection = null;
                }
            }
        }

        #region Locking and transactions

        /// <summary>Takes the lock, waiting while another client connection holds a transaction.</summary>
        public void Enter(object who)
        {
            Monitor.Enter(sync);
            DateTime until = DateTime.UtcNow.AddSeconds(LockTimeoutSeconds);
            while (owner != null && owner != who)
            {
                TimeSpan left = until - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || !Monitor.Wait(sync, left))
                {
                    Monitor.Exit(sync);
                    throw new StandInException("Lock request time out period exceeded.");
                }
            }
        }

        public void Exit()
        {
            Monitor.Exit(sync);
        }

        /// <summary>Begins a transaction for the caller; false when it already had one.</summary>
        public bool Begin(object who)
        {
            if (owner == who)
            {
                return false;
            }
            Query("BEGIN", null);
            owner = who;
            return true;
        }

        /// <summary>Commits or rolls back the caller's transaction; false when it had none.</summary>
        public bool End(object who, bool commit)
        {
            if (owner != who)
            {
                return false;
            }
            try
            {
                Query(commit ? "COMMIT" : "ROLLBACK", null);
            }
            finally
            {
                owner = null;
                Monitor.PulseAll(sync);
            }
            return true;
        }

        /// <summary>Rolls back what a closed or reset client connection left open.</summary>
        public void Release(object who)
        {
            lock (sync)
            {
                if (owner == who && connection != null)
                {
                    End(who, false);
                }
            }
        }

        #endregion

        /// <summary>Runs one SQLite statement, the @names bound, and buffers its rows.</summary>
        public QueryResult Query(string sql, Dictionary<string, object> parameters)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                if (parameters != null)
                {
                    foreach (KeyValuePair<string, object> pair in parameters)
                    {
                        command.Parameters.Add(new SqliteParameter(pair.Key, ToSqlite(pair.Value)));
                    }
                }
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    QueryResult result = new QueryResult(reader.FieldCount);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        result.Names[i] = reader.GetName(i);
                        result.Types[i] = reader.GetDataTypeName(i);
                    }
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        for (int i = 0; i < row.Length; i++)
                        {
                            row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        }
                        result.Rows.Add(row);
                    }
                    reader.Close();
                    result.Affected = reader.RecordsAffected;
                    return result;
                }
            }
        }

        #region Procedures, backup and restore

        public string ProcedureText(string name)
        {
            QueryResult result = Query("SELECT definition FROM __standin_procedures WHERE name = @n", Parameter(name));
            return result.Rows.Count == 0 ? null : (string)result.Rows[0][0];
        }

        public void SaveProcedure(string name, string definition)
        {
            Dictionary<string, object> parameters = Parameter(name);
            parameters.Add("@d", definition);
            Query("INSERT OR REPLACE INTO __standin_procedures(name, definition) VALUES(@n, @d)", parameters);
        }

        public void DropProcedure(string name)
        {
            Query("DELETE FROM __standin_procedures WHERE name = @n", Parameter(name));
        }

        /// <summary>BACKUP DATABASE: a consistent copy of the SQLite file.</summary>
        public void Backup(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            Query("VACUUM INTO @n", Parameter(path));
        }

        /// <summary>RESTORE DATABASE: replaces the SQLite file with the copy and reopens it.</summary>
        public void Restore(string path)
        {
            if (!File.Exists(path))
            {
                throw new StandInException(String.Format("Cannot open backup device '{0}'. Operating system error 2(The system cannot find the file specified.).", path));
            }
            if (owner != null)
            {
                throw new StandInException("Exclusive access could not be obtained because the database is in use.");
            }
            connection.Dispose();
            File.Copy(path, file, true);
            Open();
        }

        #endregion

        private static Dictionary<string, object> Parameter(string value)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@n", value);
            return parameters;
        }

        /// <summary>Values as SQLite keeps them: bit as 0/1, datetime as ISO text, uniqueidentifier as text.</summary>
        private static object ToSqlite(object value)
        {
            if (value == null)
            {
                return DBNull.Value;
            }
            if (value is bool)
            {
                return (bool)value ? 1L : 0L;
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            }
            if (value is Guid || value is TimeSpan)
            {
                return value.ToString();
            }
            if (value is decimal || value is float)
            {
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            return value;
        }
    }

    /// <summary>The buffered outcome of one SQLite statement.</summary>
    internal sealed class QueryResult
    {
        public readonly string[] Names;
        public readonly string[] Types;
        public readonly List<object[]> Rows = new List<object[]>();
        public int Affected;

        public QueryResult(int columns)
        {
            Names = new string[columns];
            Types = new string[columns];
        }
    }

    /// <summary>An error the stand-in reports to the client as SQL Server would.</summary>
    internal sealed class StandInException : Exception
    {
        public StandInException(string message)
            : base(message)
        {
        }
    }
}
