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

        /// <summary>
        /// The last shift, ticket and fiscal-memory numbers of a POS: 0 when found, 1 when it has no
        /// tickets.
        /// </summary>
        public int GetLastTicketsData(int posNumber, out int lastShiftNo, out int lastTicketNo, out int lastMfNo)
        {
            DataTable tickets = GlobalScalarSet.DataManager.ExecuteSP("sp_GetLastTicketsData", new SqlParameter("@PosNumber", posNumber)).Tables[0];
            lastShiftNo = lastTicketNo = lastMfNo = 0;
            if (tickets.Rows.Count == 0)
            {
                return 1;
            }
            lastShiftNo = Convert.ToInt32(tickets.Rows[0]["ShiftNo"]);
            lastTicketNo = Convert.ToInt32(tickets.Rows[0]["TicketNo"]);
            lastMfNo = Convert.ToInt32(tickets.Rows[0]["MfNo"]);
            return 0;
        }
    }
}
