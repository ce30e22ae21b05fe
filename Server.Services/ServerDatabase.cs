namespace Torretra.MWS.Server.Services
{
    using System;
    using System.Data.SqlClient;
    using Torretra.Core.Configuration;

    /// <summary>
    /// Runs BACKUP / RESTORE DATABASE for the server's database on a connection of its own.
    /// </summary>
    internal sealed class ServerDatabase
    {
        private ServerDatabase()
        {
        }

        /// <param name="statement">the statement, {0} standing for the database's name</param>
        internal static void Run(string statement, string path)
        {
            using (SqlConnection connection = new SqlConnection((string)ConfigTree.AppSetting("Connection_MWS")))
            {
                connection.Open();
                string sql = String.Format(statement, connection.Database.Replace("]", "]]"));
                using (SqlCommand command = new SqlCommand(sql, connection))
                {
                    command.CommandTimeout = 0;
                    command.Parameters.AddWithValue("@path", path);
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
