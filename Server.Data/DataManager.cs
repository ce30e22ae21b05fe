/*
 * Owns the server's database access, and Initialize must run first: it reads the Connection_MWS
 * setting, creates the shared connection and the folder tree builder, and publishes the instance
 * through GlobalScalarSet, where the session manager and the services pick it up. Connect opens
 * that connection. ExecuteSP and the data services made by GetDataService then run through Fill,
 * which serializes all work on the connection under one lock and can wrap it in a transaction.
 * GetScalarValueForConnection instead opens a separate short-lived connection for each call.
 */
namespace Torretra.MWS.Server.Data
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Reflection;
    using Torretra.Helpers.Data.Interfaces;
    using Torretra.MWS.Common.Interfaces;
    using Torretra.MWS.Server.Common;

    /// <summary>
    /// The server's database access: its own connection (setting Connection_MWS), shared by all
    /// callers under a lock, and short connections to the other Connection_X settings.
    /// </summary>
    public class DataManager : RemoteObject, IAppServerObject, IDataManager
    {
        private IAppServerGlobal appServerGlobal;
        private SqlConnection sqlConGlobal;
        private IFolderTreeBuilder folderTreeBuilder;
        /// <summary>
        /// Guards the shared connection, which handles one command at a time, so Connect and Fill
        /// both take this lock.
        /// </summary>
        private readonly object syncRoot = new object();

        internal object SyncRoot
        {
            get { return syncRoot; }
        }

        public SqlConnection SQLConGlobal
        {
            get { return sqlConGlobal; }
        }

        #region IAppServerObject Members

        public void Initialize(IAppServerGlobal appServerGlobal)
        {
            this.appServerGlobal = appServerGlobal;
            // Throws InvalidOperationException here when the setting is missing, so Initialize
            // fails without Connection_MWS.
            sqlConGlobal = new SqlConnection(ConnectionString("Connection_MWS"));
            folderTreeBuilder = new FolderTreeBuilder(this);
            // Set last, after the connection and the builder exist, so code that reaches
            // DataManager through GlobalScalarSet finds a ready instance.
            GlobalScalarSet.DataManager = this;
        }

        #endregion

        #region IDataManager Members

        public bool IsConnected
        {
            // True only after Connect has succeeded and while the connection stays open; a closed
            // or broken connection yields false.
            get { return sqlConGlobal.State == ConnectionState.Open; }
        }

        public string ServerName
        {
            get { return sqlConGlobal.DataSource; }
        }

        public string DatabaseName
        {
            get { return sqlConGlobal.Database; }
        }

        public bool SafeMode
        {
            get
            {
                string value = appServerGlobal.AppSetting("SafeMode") as string;
                // Only "1" or "true" in any letter case turn safe mode on: "TRUE" gives true,
                // while "yes", "0", a missing setting or a non-string setting give false.
                return value != null && (value == "1" || String.Equals(value, "true", StringComparison.OrdinalIgnoreCase));
            }
        }

        public IFolderTreeBuilder FolderTreeBuilderInstance
        {
            get { return folderTreeBuilder; }
        }

        public void Connect()
        {
            lock (syncRoot)
            {
                // A second call on an already open connection throws InvalidOperationException.
                sqlConGlobal.Open();
            }
        }

        public IDataService GetDataService(string assemblyName, string typeName, string procedureName)
        {
            // With throwOnError set to true, a wrong type name fails with an exception instead of
            // returning null.
            Type type = Assembly.Load(assemblyName).GetType(typeName, true);
            // The type needs a public constructor taking this DataManager and the procedure name,
            // as ProcedureBasedDataService has; without one CreateInstance throws
            // MissingMethodException.
            return (IDataService)Activator.CreateInstance(type, new object[] { this, procedureName });
        }

        public object GetScalarValueForConnection(string sql, string connectionName)
        {
            // A new connection for each call, disposed on return, so this never touches the shared
            // connection or its lock.
            using (SqlConnection connection = new SqlConnection(ConnectionString(connectionName)))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand(sql, connection))
                {
                    // ExecuteScalar returns the first column of the first row, null when there are
                    // no rows, and DBNull.Value for a SQL NULL.
                    return command.ExecuteScalar();
                }
            }
        }

        public DataSet ExecuteSP(string procedureName, params SqlParameter[] parameters)
        {
            SqlCommand command = new SqlCommand(procedureName);
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.AddRange(parameters);
            // Passing null as the level means the procedure runs without a transaction of its own.
            return Fill(command, null);
        }

        #endregion

        /// <summary>
        /// Runs the command on the shared connection, in a transaction of its own when asked.
        /// </summary>
        internal DataSet Fill(SqlCommand command, IsolationLevel? transactionLevel)
        {
            DataSet data = new DataSet();
            lock (syncRoot)
            {
                command.Connection = sqlConGlobal;
                // Without a transaction, SqlDataAdapter.Fill opens a closed connection itself and
                // closes it again, so this path works even before Connect.
                if (transactionLevel == null)
                {
                    new SqlDataAdapter(command).Fill(data);
                    return data;
                }
                // BeginTransaction needs an open connection, so this path requires an earlier
                // Connect; the transaction runs inside the lock, so no other command can use the
                // connection in between.
                command.Transaction = sqlConGlobal.BeginTransaction(transactionLevel.Value);
                try
                {
                    new SqlDataAdapter(command).Fill(data);
                    command.Transaction.Commit();
                }
                catch
                {
                    // Rollback undoes the procedure's work on any failure, and the bare throw
                    // rethrows the original exception with its stack trace.
                    command.Transaction.Rollback();
                    throw;
                }
            }
            return data;
        }

        private string ConnectionString(string connectionName)
        {
            // A setting that is missing and one that is not a string both count as missing.
            string connectionString = appServerGlobal.AppSetting(connectionName) as string;
            if (connectionString == null)
            {
                throw new InvalidOperationException(String.Format("The setting {0} is missing", connectionName));
            }
            return connectionString;
        }
    }
}
