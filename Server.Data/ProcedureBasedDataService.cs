/*
 * Executes one stored procedure by building an EXEC statement from mixed arguments. GetData turns
 * plain values into positional parameters @p0, @p1 and so on, and turns SqlParameter arguments
 * into named assignments placed after them. It then hands the command to DataManager.Fill, which
 * runs it on the shared connection, inside a ReadCommitted transaction when UseTransaction is set.
 */
namespace Torretra.MWS.Server.Data
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Text;
    using Torretra.Helpers.Data.Interfaces;
    using Torretra.MWS.Server.Common;

    /// <summary>
    /// Calls one stored procedure: SqlParameter arguments go by name, other values by position.
    /// </summary>
    public class ProcedureBasedDataService : RemoteObject, IDataService
    {
        private readonly DataManager dataManager;
        private readonly string procedureName;
        /// <summary>
        /// False by default, so calls run without a transaction unless a caller sets it.
        /// </summary>
        private bool useTransaction;

        public ProcedureBasedDataService(DataManager dataManager, string procedureName)
        {
            this.dataManager = dataManager;
            this.procedureName = procedureName;
        }

        #region IDataService Members

        public bool UseTransaction
        {
            get { return useTransaction; }
            set { useTransaction = value; }
        }

        public object GetData(params object[] parameters)
        {
            SqlCommand command = new SqlCommand();
            StringBuilder positional = new StringBuilder();
            StringBuilder named = new StringBuilder();
            // A null parameters array runs the procedure with no arguments, as "EXEC name".
            for (int i = 0; parameters != null && i < parameters.Length; i++)
            {
                SqlParameter parameter = parameters[i] as SqlParameter;
                if (parameter == null)
                {
                    // Positional names use the argument's index: for (5, a SqlParameter named
                    // "Name", null) the values get @p0 and @p2, and the statement reads "EXEC proc
                    // @p0, @p2, @Name = @Name". A null value is sent as DBNull.
                    parameter = new SqlParameter("@p" + i, parameters[i] != null ? parameters[i] : DBNull.Value);
                    positional.Append(positional.Length > 0 ? ", " : " ").Append(parameter.ParameterName);
                }
                else
                {
                    if (!parameter.ParameterName.StartsWith("@"))
                    {
                        // The caller's own SqlParameter object is renamed, so a parameter passed
                        // as "Name" is "@Name" afterwards.
                        parameter.ParameterName = "@" + parameter.ParameterName;
                    }
                    // Any direction other than Input adds OUTPUT, so returned values flow back
                    // into the caller's SqlParameter after execution.
                    named.Append(String.Format(", {0} = {0}{1}", parameter.ParameterName, parameter.Direction != ParameterDirection.Input ? " OUTPUT" : String.Empty));
                }
                command.Parameters.Add(parameter);
            }
            string namedList = named.ToString();
            // Each named entry starts with ", "; when no positional argument comes before them,
            // that first comma is replaced by a single space.
            if (positional.Length == 0 && namedList.Length > 0)
            {
                namedList = " " + namedList.Substring(2);
            }
            // Named assignments always follow the positional ones, the order T-SQL requires for
            // EXEC arguments.
            command.CommandText = "EXEC " + procedureName + positional.ToString() + namedList;
            return dataManager.Fill(command, useTransaction ? (IsolationLevel?)IsolationLevel.ReadCommitted : null);
        }

        #endregion
    }
}
