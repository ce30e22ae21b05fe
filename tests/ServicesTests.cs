/*
 * Tests the server's end-of-day, report, remote operation, backup, restore and service registry
 * calls through the shared fixture. Most go through the default server process and cast its remote
 * AppServer to the service interface they need. The registration test uses the in-process server
 * instead, where the registered CountingService is a plain object of the test process whose
 * Initialized count can be read. Client receives the asynchronous backup and restore results as
 * remoting callbacks and sets a ManualResetEvent the test waits on.
 */
namespace Torretra.MWS.Tests
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.IO;
    using System.Threading;
    using Torretra.Core.Interfaces;
    using Torretra.MWS.Common.Interfaces;
    using Xunit;

    [Collection("Server")]
    public class ServicesTests
    {
        private readonly ServerFixture fixture;

        public ServicesTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void EndOfDayIsRecordedAndReportedToAFile()
        {
            // A fresh GUID as the parameters lets the assertions find this run's end-of-day row
            // among those other tests recorded.
            string parms = Guid.NewGuid().ToString();
            Assert.Equal(0, ((IEODServicePOS)fixture.Remote).StartSilentEndOfDay(parms));
            string file = Path.Combine(fixture.WorkDirectory, "eod.xml");
            string errMsg;
            // The report procedure writes to the given file, which must then contain the
            // parameters recorded above.
            Assert.Equal(0, ((IReportServicePOS)fixture.Remote).PerformReportJob("sp_EndOfDayReport", file, out errMsg));
            Assert.Contains(parms, File.ReadAllText(file));
        }

        [Fact]
        public void ReportOfAnUnknownProcedureAnswersOneWithTheServersMessage()
        {
            string file = Path.Combine(fixture.WorkDirectory, "none.xml");
            string errMsg;
            // An unknown procedure answers 1 with a message naming it; the overload without errMsg
            // answers the same.
            Assert.Equal(1, ((IReportServicePOS)fixture.Remote).PerformReportJob("sp_NoSuchReport", file, out errMsg));
            Assert.Contains("sp_NoSuchReport", errMsg);
            Assert.Equal(1, ((IReportServicePOS)fixture.Remote).PerformReportJob("sp_NoSuchReport", file));
        }

        [Fact]
        public void RemoteOperationRunsTheProcedureOfItsVersion()
        {
            string parms = Guid.NewGuid().ToString();
            ((IEODServicePOS)fixture.Remote).StartSilentEndOfDay(parms);
            // ExecuteOperation on the factory takes the procedure name, the version "1" and the
            // parameters; its first table must hold exactly one row with those parameters.
            DataSet data = (DataSet)((IRemoteExecutor)fixture.Factory).ExecuteOperation("sp_GetEndOfDay", "1", parms);
            Assert.Equal(parms, Assert.Single(data.Tables[0].Select())["Parms"]);
        }

        [Fact]
        public void BackupToAFolderNamesTheFileAfterTheDatabase()
        {
            // With a folder and an empty path, the server names the file, starting with MWS_, and
            // returns its full path through ref.
            string path = String.Empty;
            Assert.Equal(0, ((IBackupServicePOS)fixture.Remote).RunSyncBackup(fixture.WorkDirectory, ref path));
            Assert.Equal(fixture.WorkDirectory, Path.GetDirectoryName(path));
            Assert.StartsWith("MWS_", Path.GetFileName(path));
            Assert.True(File.Exists(path));
        }

        [Fact]
        public void RestoreBringsBackRowsDeletedAfterTheBackup()
        {
            string parms = Guid.NewGuid().ToString();
            ((IEODServicePOS)fixture.Remote).StartSilentEndOfDay(parms);
            string path = Path.Combine(fixture.WorkDirectory, "restore.bak");
            // With a null folder, the path passed in is used as the backup file.
            Assert.Equal(0, ((IBackupServicePOS)fixture.Remote).RunSyncBackup(null, ref path));
            fixture.Query("DELETE FROM EndOfDay WHERE Parms = @p", new SqlParameter("@p", parms));
            // The call with 1 answers 1 and the one with 0 answers 0; after both, the row deleted
            // since the backup is back exactly once.
            Assert.Equal(1, ((IRestoreServicePOS)fixture.Remote).RunSyncRestore(null, 1, path, false));
            Assert.Equal(0, ((IRestoreServicePOS)fixture.Remote).RunSyncRestore(null, 0, path, false));
            Assert.Equal(1, Convert.ToInt32(fixture.Query("SELECT COUNT(*) FROM EndOfDay WHERE Parms = @p", new SqlParameter("@p", parms))));
        }

        [Fact]
        public void AsyncBackupAndRestoreReachTheirClients()
        {
            // One Client serves both calls; Result starts at -1, so a callback that never ran
            // cannot pass for success.
            Client client = new Client();
            Assert.Equal(0, ((IBackupServicePOS)fixture.Remote).RunAsyncBackup(fixture.WorkDirectory, client));
            Assert.True(client.Finished.WaitOne(20000));
            Assert.Equal(0, client.Result);
            Assert.True(File.Exists(client.FullPath));

            // Reset so the second wait needs the restore callback and cannot pass on the backup's
            // signal.
            client.Finished.Reset();
            // Restores from the path the backup callback reported.
            Assert.Equal(0, ((IRestoreServicePOS)fixture.Remote).RunAsyncRestore(null, 0, client.FullPath, false, client));
            Assert.True(client.Finished.WaitOne(20000));
            Assert.Equal(0, client.Result);
        }

        [Fact]
        public void GetRemoteServiceGivesTheServiceOfThatTypeName()
        {
            // The service is found by its type's full name and answers through the
            // IReportServicePOS cast.
            IService service = fixture.Remote.GetRemoteService("Torretra.MWS.Server.Services.ReportService");
            Assert.Equal(0, ((IReportServicePOS)service).PerformReportJob("sp_EndOfDayReport", Path.Combine(fixture.WorkDirectory, "by-name.xml")));
        }

        [Fact]
        public void RegisterRemoteServiceAddsAndInitialisesAServiceOnce()
        {
            // Registering twice under the assembly-qualified name must give the same object,
            // initialised once, which GetRemoteService then finds by that name.
            string type = typeof(CountingService).AssemblyQualifiedName;
            CountingService first = (CountingService)fixture.Local.RegisterRemoteService(type);
            Assert.Same(first, fixture.Local.RegisterRemoteService(type));
            Assert.Same(first, fixture.Local.GetRemoteService(type));
            Assert.Equal(1, first.Initialized);
        }

        public class CountingService : IService
        {
            private int initialized;

            public int Initialized
            {
                get { return initialized; }
            }

            public void InitializeService()
            {
                // Counts calls so the test can show the registry initialises a service only once.
                initialized++;
            }
        }

        /// <summary>
        /// Passed to the server as a callback target; it keeps the last result and path and then
        /// sets finished for the waiting test.
        /// </summary>
        public class Client : MarshalByRefObject, IBackupClientPOS, IRestoreClientPOS
        {
            private readonly ManualResetEvent finished = new ManualResetEvent(false);
            private int result = -1;
            private string fullPath;

            public ManualResetEvent Finished
            {
                get { return finished; }
            }

            public int Result
            {
                get { return result; }
            }

            public string FullPath
            {
                get { return fullPath; }
            }

            public void BackupFinished(int result, string fullPath)
            {
                this.result = result;
                this.fullPath = fullPath;
                finished.Set();
            }

            public void RestoreFinished(int result)
            {
                this.result = result;
                finished.Set();
            }
        }
    }
}
