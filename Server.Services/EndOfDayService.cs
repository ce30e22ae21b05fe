/*
 * Closes the business day by calling sp_StartEndOfDay with the server's local time and the
 * caller's parameter string; database errors are not caught and reach the caller.
 */
namespace Torretra.MWS.Server.Services
{
    using System;
    using System.Data.SqlClient;
    using Torretra.Core.Interfaces;
    using Torretra.MWS.Common.Interfaces;
    using Torretra.MWS.Server.Common;

    /// <summary>
    /// Records the day's closing.
    /// </summary>
    public class EndOfDayService : RemoteObject, IService, IEODServicePOS
    {
        #region IService Members

        public void InitializeService()
        {
        }

        #endregion

        #region IEODServicePOS Members

        public int StartSilentEndOfDay(string sParms)
        {
            // A null sParms is sent as SQL NULL; the returned DataSet is discarded, and 0 is
            // returned whenever the procedure completes.
            GlobalScalarSet.DataManager.ExecuteSP("sp_StartEndOfDay",
                new SqlParameter("@closedAt", DateTime.Now),
                new SqlParameter("@parms", (object)sParms ?? DBNull.Value));
            return 0;
        }

        #endregion
    }
}
