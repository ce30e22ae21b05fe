/*
 * Lets remote clients run a versioned stored procedure: the name and version form the procedure
 * name, and a fresh ProcedureBasedDataService created by reflection executes it with the given
 * arguments.
 */
namespace Torretra.MWS.Server.Services
{
    using System;
    using Torretra.Core.Interfaces;
    using Torretra.Helpers.Data.Interfaces;
    using Torretra.MWS.Common.Interfaces;
    using Torretra.MWS.Server.Common;

    /// <summary>
    /// Runs a named operation, the stored procedure name_version, for remote clients.
    /// </summary>
    public class RemoteExecutorService : RemoteObject, IService, IRemoteExecutor
    {
        #region IService Members

        public void InitializeService()
        {
        }

        #endregion

        #region IRemoteExecutor Members

        public object ExecuteOperation(string name, string version, params object[] arguments)
        {
            // For example, "GetStock" with version "2" calls GetStock_2, and a null or empty
            // version calls GetStock.
            string procedure = String.IsNullOrEmpty(version) ? name : String.Format("{0}_{1}", name, version);
            IDataService data = GlobalScalarSet.DataManager.GetDataService(
                "Torretra.MWS.Server.Data", "Torretra.MWS.Server.Data.ProcedureBasedDataService", procedure);
            // The new service has UseTransaction set to false, so the call runs without a
            // transaction; the arguments follow the rules of ProcedureBasedDataService.GetData.
            return data.GetData(arguments);
        }

        #endregion
    }
}
