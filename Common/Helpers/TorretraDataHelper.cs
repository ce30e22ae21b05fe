namespace Torretra.MWS.Common.Helpers
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using Torretra.MWS.Server.Common;

    /// <summary>
    /// POS data read through the server's data manager.
    /// </summary>
    public sealed class TorretraDataHelper
    {
        private static readonly TorretraDataHelper instance = new TorretraDataHelper();

        private TorretraDataHelper()
        {
        }

        public static TorretraDataHelper Instance
        {
            get { return instance; }
        }

        public DataTable GetPosComputers()
        {
            return GlobalScalarSet.DataManager.ExecuteSP("sp_GetPosComputers").Tables[0];
        }

        public int GetLastTicketsData(int posNumber, out int lastShiftNo, out int lastTicketNo, out int lastMfNo)
        {
            throw new NotImplementedException();
        }
    }
}
