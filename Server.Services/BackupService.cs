/*
 * Backs up the database for point-of-sale clients. RunSyncBackup picks a target file, runs a
 * BACKUP DATABASE statement through ServerDatabase and maps success to 0 and failure to 1.
 * RunAsyncBackup runs the same work on a thread-pool thread and reports the result through the
 * client's callback.
 */
namespace Torretra.MWS.Server.Services
{
    using System;
    using System.IO;
    using System.Threading;
    using Torretra.Core.Interfaces;
    using Torretra.Core.Logger;
    using Torretra.MWS.Common.Interfaces;
    using Torretra.MWS.Server.Common;

    /// <summary>
    /// Backs the server's database up to a disk file.
    /// </summary>
    public class BackupService : RemoteObject, IService, IBackupServicePOS
    {
        #region IService Members

        public void InitializeService()
        {
        }

        #endregion

        #region IBackupServicePOS Members

        public int RunAsyncBackup(string sParam, IBackupClientPOS cli)
        {
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                // Starts empty, so the asynchronous path always generates the file name inside the
                // sParam folder.
                string fullPath = String.Empty;
                int result = RunSyncBackup(sParam, ref fullPath);
                try
                {
                    cli.BackupFinished(result, fullPath);
                }
                catch (Exception e)
                {
                    // A failing callback, for example from a client that has gone away, is logged,
                    // because an exception left unhandled on a thread-pool thread would end the
                    // process.
                    CLoggerManager.GetLogger().LogException(this, e, true);
                }
            });
            return 0;
        }

        public int RunSyncBackup(string sParam, ref string fullPath)
        {
            try
            {
                if (String.IsNullOrEmpty(fullPath))
                {
                    // The name is built from the database name and the local time as
                    // "<database>_yyyyMMdd_HHmmss.bak" and placed in the sParam folder; a
                    // non-empty fullPath is used unchanged and sParam is then ignored.
                    string fileName = String.Format("{0}_{1:yyyyMMdd_HHmmss}.bak", GlobalScalarSet.DataManager.DatabaseName, DateTime.Now);
                    fullPath = Path.Combine(sParam, fileName);
                }
                ServerDatabase.Run("BACKUP DATABASE [{0}] TO DISK = @path", fullPath);
                return 0;
            }
            catch (Exception e)
            {
                CLoggerManager.GetLogger().LogException(this, e, true);
                // Every exception is logged and turned into 1, and fullPath may already hold the
                // generated path.
                return 1;
            }
        }

        #endregion
    }
}
