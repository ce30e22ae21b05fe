// Stand-in for Microsoft SQL Server: the SQLite file, one connection shared under a lock; one client at a time owns a transaction.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    internal sealed class SqlEngine
    {
        private readonly object sync = new object();
        private readonly string file;
        private SqliteConnection connection;
        /// <summary>
        /// Only one client at a time may hold an open transaction, and every batch runs under one
        /// lock, unlike SQL Server, which runs concurrent transactions under finer-grained locks.
        /// </summary>
        private object owner;

        public SqlEngine(string file)
        {
            this.file = file;
            Open();
        }

        private void Open()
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
                connection.Dispose();
                connection = null;
            }
        }

        /// <summary>Takes the lock, waiting (20 s at most) while another client holds a transaction; Exit even if it throws.</summary>
        public void Enter(object who)
        {
            Monitor.Enter(sync);
            while (owner != null && owner != who)
            {
                // Waits at most 20 seconds, unlike SQL Server, whose default lock timeout of -1
                // waits without limit.
                if (!Monitor.Wait(sync, 20000))
                {
                    throw new Exception("Lock request time out period exceeded.");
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

        public void End(object who, bool commit)
        {
            if (owner != who)
            {
                throw new Exception(String.Format("The {0} TRANSACTION request has no corresponding BEGIN TRANSACTION.", commit ? "COMMIT" : "ROLLBACK"));
            }
            owner = null;
            Monitor.PulseAll(sync);
            Query(commit ? "COMMIT" : "ROLLBACK", null);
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

        public QueryResult Query(string sql, Dictionary<string, object> parameters)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                foreach (KeyValuePair<string, object> pair in parameters ?? new Dictionary<string, object>())
                {
                    object value = pair.Value is DateTime || pair.Value is Guid ? TdsType.ToText(pair.Value) : pair.Value;
                    // Decimals become doubles, unlike SQL Server's exact decimal type, so values
                    // with many digits lose precision.
                    value = value is bool ? (object)((bool)value ? 1L : 0L) : value is decimal ? Convert.ToDouble(value) : value ?? DBNull.Value;
                    command.Parameters.Add(new SqliteParameter(pair.Key, value));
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

        /// <summary>Saves a procedure's definition or, given none, finds it (null when there is none).</summary>
        public string Procedure(string name, string definition)
        {
            QueryResult result = Query(definition == null ? "SELECT definition FROM __standin_procedures WHERE name = @n" : "INSERT OR REPLACE INTO __standin_procedures VALUES(@n, @d)",
                new Dictionary<string, object> { { "@n", name }, { "@d", definition } });
            return result.Rows.Count == 0 ? null : (string)result.Rows[0][0];
        }

        /// <summary>BACKUP DATABASE: a copy of the SQLite file; RESTORE DATABASE: the copy put back.</summary>
        public void Copy(string path, bool restore)
        {
            if (!restore)
            {
                // An existing backup file is replaced, unlike SQL Server, whose BACKUP appends a
                // new backup set by default.
                File.Delete(path);
                Query("VACUUM INTO @n", new Dictionary<string, object> { { "@n", path } });
            }
            else if (!File.Exists(path))
            {
                throw new Exception(String.Format("Cannot open backup device '{0}'. Operating system error 2(The system cannot find the file specified.).", path));
            }
            else if (owner != null)
            {
                // Only an open transaction blocks the restore, unlike SQL Server, which refuses
                // whenever another connection is using the database.
                throw new Exception("Exclusive access could not be obtained because the database is in use.");
            }
            else
            {
                connection.Dispose();
                File.Copy(path, file, true);
                Open();
            }
        }
    }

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
}
