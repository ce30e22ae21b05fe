/*
 * Tests what server start writes to the database, what a running server reports to remote clients,
 * and how the in-process server keeps activity rows. Some tests start their own server processes
 * with overriding settings and dispose them, which kills them. The others use the fixture's
 * default process or its in-process server. Registry values are written under the local machine
 * key before the server reads them.
 */
namespace Torretra.MWS.Tests
{
    using System;
    using System.Collections;
    using System.Data;
    using System.Data.SqlClient;
    using System.IO;
    using Microsoft.Win32;
    using Torretra.MWS.Common.Interfaces;
    using Torretra.MWS.Server.Common;
    using Xunit;

    [Collection("Server")]
    public class StartTests
    {
        private readonly ServerFixture fixture;

        public StartTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void StartWritesPublicSettingsInstalledVersionAndDeFlags()
        {
            // The installed version is set in the registry before start, so the InstalledVersion
            // table can be compared with it.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Torretra\MWS"))
            {
                key.SetValue("Version", "7.5.1");
            }
            // The server's output is the assertion message, so a failed start shows its log.
            using (ServerProcess server = fixture.StartServer())
            {
                Assert.True(server.Remote.IsConnected, server.Output);
                Assert.Equal("tcp", fixture.Query("SELECT Value FROM AppSettings WHERE Name = @n", new SqlParameter("@n", "protocol_NR_NCC")));
                string serverInfo = (string)fixture.Query("SELECT ServerInfo FROM AppSettings WHERE Name = @n", new SqlParameter("@n", "port_NR_NCC"));
                Assert.Equal(String.Format("Server=[{0}]; Protocol=[tcp]; Port=[{1}]", server.Remote.ServerName, server.Port), serverInfo);
                Assert.Equal("7.5.1", fixture.Query("SELECT Version FROM InstalledVersion"));
                Assert.Equal(0L, Convert.ToInt64(fixture.Query("SELECT bvalue FROM laglob WHERE ID = 3")));
                Assert.Equal(1L, Convert.ToInt64(fixture.Query("SELECT bvalue FROM laglob WHERE ID = 2")));
            }
            // A second server with HOSInstalled=false and another host setting: laglob still holds
            // one row for ID 3, and the stored host stays the loopback address rather than the
            // configured name.
            using (ServerProcess server = fixture.StartServer("HOSInstalled=false", "host_NR_NCC=elsewhere"))
            {
                Assert.True(server.Remote.IsConnected, server.Output);
                Assert.Equal(1L, Convert.ToInt64(fixture.Query("SELECT COUNT(*) FROM laglob WHERE ID = 3")));
                Assert.Equal("127.0.0.1", fixture.Query("SELECT Value FROM AppSettings WHERE Name = @n", new SqlParameter("@n", "host_NR_NCC")));
            }
        }

        [Fact]
        public void StartWithoutTheDatabaseFails()
        {
            // The connection points at a free port with nothing listening and a three-second
            // timeout, so the server exits during start; ServerProcess returns on that exit with
            // both streams fully read.
            using (ServerProcess server = fixture.StartServer(String.Format("Connection_MWS=Data Source=127.0.0.1,{0};Initial Catalog=MWS;User ID=sa;Password=sa;Connect Timeout=3", ServerFixture.FreePort())))
            {
                Assert.True(server.HasExited);
                Assert.Contains("Unable to establish DB connection!", server.Output);
            }
        }

        [Fact]
        public void SettingsAndServerStateReachRemoteClients()
        {
            IAppServerGlobal global = fixture.Remote;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Torretra\MWS"))
            {
                key.SetValue("Region", "north");
                key.SetValue("CustomerLanguage", "lv-LV");
            }
            // A name missing from the settings answers null.
            Assert.Equal("tcp", global.AppSetting("protocol_NR_NCC"));
            Assert.Null(global.AppSetting("NoSuchSetting"));
            Assert.Equal("north", global.GetRegSettings()["Region"]);
            Hashtable settings = global.GetGlobalSettings();
            Assert.Equal(fixture.ConnectionString, settings["Connection_MWS"]);
            Assert.True(global.IsConnected);
            // ServerName starts with the data source host and the comma taken from the connection
            // string.
            Assert.Equal("127.0.0.1,", global.ServerName.Substring(0, 10));
            Assert.Equal("MWS", global.DatabaseName);
            Assert.False(global.SafeMode);
            Assert.NotEqual(Guid.Empty, global.ServerIdentifier);
            Assert.Equal(AppServerRunMode.SERVER, global.RunMode);
            Assert.Equal("lv-LV", global.CurrentLanguage);
            Assert.True(global.GetMemoryInfo() > 0);
            Assert.True(((IServerHelper)global).HOSInstalled);
            Assert.False(global.COSInstalled);
            global.ExecuteServerAgentCommand(128);
        }

        [Fact]
        public void ConnectionsOpenAndActivityRowsAreKeptPerSessionAndSavedOnDispose()
        {
            // Uses the in-process server, whose connections and activity data can be inspected
            // directly.
            IAppServerGlobal global = fixture.Local;
            IServerHelper helper = (IServerHelper)global;
            Assert.Equal(ConnectionState.Open, helper.GlobalConnection.State);
            Assert.Equal("MWS", helper.UserConnection.Database);

            // Two sessions with one name: activity rows are kept per session object, while the
            // USER table holds one row per name; the apostrophe is escaped by doubling in the
            // Select filter.
            Session first = new Session("O'Brien");
            Session second = new Session("O'Brien");
            DataRow row = global.CurrentActivity(first);
            Assert.NotNull(row);
            Assert.Same(row, global.CurrentActivity(first));
            Assert.NotSame(row, global.CurrentActivity(second));
            Assert.Equal("O'Brien", row.GetParentRow(row.Table.ParentRelations[0])["UserName"]);
            Assert.Equal(1, row.Table.DataSet.Tables["USER"].Select("UserName = 'O''Brien'").Length);

            ((IDisposable)global).Dispose();
            // Disposing the in-process server wrote UsersLog/UserActivity.xml, where the first
            // session appears with its hash code as ID.
            string saved = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UsersLog", "UserActivity.xml"));
            Assert.Contains(String.Format("ID=\"{0}\"", first.GetHashCode()), saved);
        }

        /// <summary>
        /// A minimal session whose identity is the object itself; only UserName varies between
        /// instances.
        /// </summary>
        private class Session : IUserSession
        {
            private readonly string userName;

            public Session(string userName)
            {
                this.userName = userName;
            }

            public int UserID
            {
                get { return 1; }
            }

            public string UserName
            {
                get { return userName; }
            }

            public string HostName
            {
                get { return "host"; }
            }

            public string IPAddr
            {
                get { return "127.0.0.1"; }
            }
        }
    }
}
