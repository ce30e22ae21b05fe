/*
 * Remoting contracts for point-of-sale services: stock queries, a silent end of day, backup,
 * restore and report jobs, whose job methods return an int result code. Backup and restore each
 * come in a synchronous form and in an asynchronous form that reports to a client callback object
 * passed in by the caller.
 */
namespace Torretra.MWS.Common.Interfaces
{
    using System.ComponentModel;

    public interface IStockServicePOS
    {
        IListSource GetPosComputers();
        double GetItemCount(string artno, bool toMinimal, out int nResult);
    }

    public interface IEODServicePOS
    {
        int StartSilentEndOfDay(string sParms);
    }

    public interface IBackupClientPOS
    {
        void BackupFinished(int result, string fullPath);
    }

    public interface IBackupServicePOS
    {
        /// <summary>
        /// In BackupService the returned 0 only means the job was queued; the real result, 0 for
        /// success or 1 for failure, arrives later through cli.BackupFinished.
        /// </summary>
        int RunAsyncBackup(string sParam, IBackupClientPOS cli);
        /// <summary>
        /// fullPath is both input and output: BackupService uses a non-empty value as the target
        /// file and otherwise fills in the path it generated.
        /// </summary>
        int RunSyncBackup(string sParam, ref string fullPath);
    }

    public interface IRestoreClientPOS
    {
        void RestoreFinished(int result);
    }

    public interface IRestoreServicePOS
    {
        int RunAsyncRestore(string sParam, int nDeviceType, string sFullPath, bool bRestoreBosExt, IRestoreClientPOS cli);
        int RunSyncRestore(string sParms, int nDeviceType, string sFullPath, bool bRestoreBosExt);
    }

    public interface IReportServicePOS
    {
        int PerformReportJob(string param, string options);
        int PerformReportJob(string param, string options, out string errMsg);
    }
}
