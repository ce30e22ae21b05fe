/*
 * Serves report jobs to remote callers: PerformReportJob hands its first argument to the shared
 * data manager's ExecuteSP and writes the DataSet it gets back as XML to the file named by its
 * second argument. It returns 0 when both steps succeed and 1 on any exception, which is logged.
 * The two-argument overload calls the three-argument one and drops the message.
 */
namespace Torretra.MWS.Server.Services
{
    using System;
    using System.Data;
    using Torretra.Core.Interfaces;
    using Torretra.Core.Logger;
    using Torretra.MWS.Common.Interfaces;
    using Torretra.MWS.Server.Common;

    /// <summary>
    /// Runs a report's stored procedure and writes its result to a file as XML.
    /// </summary>
    public class ReportService : RemoteObject, IService, IReportServicePOS
    {
        #region IService Members

        public void InitializeService()
        {
        }

        #endregion

        #region IReportServicePOS Members

        public int PerformReportJob(string param, string options)
        {
            string errMsg;
            return PerformReportJob(param, options, out errMsg);
        }

        public int PerformReportJob(string param, string options, out string errMsg)
        {
            errMsg = String.Empty;
            try
            {
                DataSet data = GlobalScalarSet.DataManager.ExecuteSP(param);
                data.WriteXml(options);
                return 0;
            }
            catch (Exception e)
            {
                errMsg = e.Message;
                CLoggerManager.GetLogger().LogException(this, e, true);
                return 1;
            }
        }

        #endregion
    }
}
