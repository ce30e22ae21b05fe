/*
 * Restores the database from a disk backup, either on the caller's thread or on a thread-pool
 * thread that reports back to the client. RunAsyncRestore returns 0 at once and later passes
 * RunSyncRestore's status to the client's RestoreFinished. RunSyncRestore accepts device type 0
 * only and has ServerDatabase.Run execute the RESTORE with the backup path. The status is 0 on
 * success and 1 for any other device type or any exception, and both failures are logged.
 */
namespace Torretra.MWS.Server.Services
{
    using System;
    using System.Threading;
    using Torretra.Core.Interfaces;
    using Torretra.Core.Logger;
    using Torretra.MWS.Common.Interfaces;
    using Torretra.MWS.Server.Common;

    /// <summary>
    /// Restores the server's database from a disk file.
    /// </summary>
    public class RestoreService : RemoteObject, IService, IRestoreServicePOS
    {
        private const int diskDevice = 0;

        #region IService Members

        public void InitializeService()
        {
        }

        #endregion

        #region IRestoreServicePOS Members

        public int RunAsyncRestore(string sParam, int nDeviceType, string sFullPath, bool bRestoreBosExt, IRestoreClientPOS cli)
        {
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                int result = RunSyncRestore(sParam, nDeviceType, sFullPath, bRestoreBosExt);
                try
                {
                    // The client is called from the pool thread, so a failed call is logged here;
                    // an exception left uncaught on a pool thread would end the process.
                    cli.RestoreFinished(result);
                }
                catch (Exception e)
                {
                    CLoggerManager.GetLogger().LogException(this, e, true);
                }
            });
            return 0;
        }

        public int RunSyncRestore(string sParms, int nDeviceType, string sFullPath, bool bRestoreBosExt)
        {
            if (nDeviceType != diskDevice)
            {
                CLoggerManager.GetLogger().LogError(this, String.Format("Restore from device type {0} is not supported", nDeviceType));
                return 1;
            }
            try
            {
                ServerDatabase.Run("RESTORE DATABASE [{0}] FROM DISK = @path", sFullPath);
                return 0;
            }
            catch (Exception e)
            {
                CLoggerManager.GetLogger().LogException(this, e, true);
                return 1;
            }
        }

        #endregion
    }
}
