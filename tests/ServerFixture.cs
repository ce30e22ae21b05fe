/*
 * Sets up what the "Server" test collection shares: a database on a free loopback port, built from
 * the repository's schema script inside a temporary directory, one server process started against
 * it, and on demand a server inside the test process. WriteConfig copies Torretra.config with the
 * connection strings, port and overrides filled in. ServerProcess runs the server executable with
 * that file and waits until it reports being published or exits. Its Factory connects through a
 * TCP remoting channel registered once per test process. Dispose kills every process StartServer
 * began that still runs, then stops the database.
 */
namespace Torretra.MWS.Tests
{
    using System;
    using System.Collections;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Runtime.Remoting.Channels;
    using System.Runtime.Remoting.Channels.Tcp;
    using System.Runtime.Serialization.Formatters;
    using System.Text;
    using System.Threading;
    using System.Xml;
    using SqlServerStandIn;
    using Torretra.MWS.Common.Interfaces;
    using Xunit;

    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    /// <summary>
    /// The SQL Server stand-in on a fresh database, a server process started as the README says,
    /// a remoting client of it, and the server object of the test process itself.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// A second registration of the channel named "tests" would throw, so the flag, checked
        /// under this lock, lets RegisterClientChannel register only once even when several
        /// fixtures or threads call it.
        /// </summary>
        private static readonly object channelLock = new object();
        private static bool channelRegistered;
        /// <summary>
        /// A fresh directory per fixture for the database file, written configs and test output.
        /// </summary>
        private readonly string workDirectory = Path.Combine(Path.GetTempPath(), "mws-tests-" + Guid.NewGuid().ToString("N"));
        private readonly StandInServer database = new StandInServer();
        /// <summary>
        /// Every ServerProcess started, including ones tests dispose themselves; Dispose kills
        /// those still running.
        /// </summary>
        private readonly ArrayList servers = new ArrayList();
        private ServerProcess server;
        private IAppServerGlobal local;

        public ServerFixture()
        {
            if (!AppDomain.CurrentDomain.BaseDirectory.EndsWith("/"))
            {
                // Mono's test domain gives BaseDirectory without the trailing separator that the
                // server's paths expect, as a program's own domain has it.
                object setup = typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain, null);
                setup.GetType().GetProperty("ApplicationBase").SetValue(setup, AppDomain.CurrentDomain.BaseDirectory + "/", null);
            }
            // The directory must exist before the database file and the configs are written into
            // it.
            Directory.CreateDirectory(workDirectory);
            // The database listens on a free port and is built from the repository's
            // Database/schema.sql; ConnectionString reads that port back.
            database.Start(FreePort(), Path.Combine(workDirectory, "mws.db"), new string[] { Path.Combine(RepositoryDirectory, "Database", "schema.sql") });
            // The default server starts last, because its config needs the database's port.
            server = StartServer();
        }

        public static string RepositoryDirectory
        {
            // Four directory levels up from the test assembly's base directory, taken as the
            // repository root.
            get { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..")); }
        }

        public string WorkDirectory
        {
            get { return workDirectory; }
        }

        public string ConnectionString
        {
            // Built from the database's port, so it is valid only after Start; WriteConfig puts it
            // into both connection settings of every config.
            get { return String.Format("Data Source=127.0.0.1,{0};Initial Catalog=MWS;User ID=sa;Password=sa", database.Port); }
        }

        public IAppServerGlobal Remote
        {
            // Goes through the default process's factory, so each read asks the remote factory for
            // its AppServer.
            get { return server.Remote; }
        }

        public IRemoteObjFactory Factory
        {
            get { return server.Factory; }
        }

        /// <summary>
        /// The server object of the test process, started through Program.Start.
        /// </summary>
        public IAppServerGlobal Local
        {
            get
            {
                // The lock keeps two callers from starting the in-process server twice;
                // Program.Start gets a config for a fresh port without overrides, and
                // Global.GetInstance is then read as the server object.
                lock (this)
                {
                    if (local == null)
                    {
                        Torretra.MWS.Server.Program.Start(new string[] { "-config=" + WriteConfig(FreePort(), new string[0]) });
                        local = Torretra.MWS.Server.Core.Global.GetInstance();
                    }
                    return local;
                }
            }
        }

        /// <summary>
        /// Opens a new connection per call and returns ExecuteScalar's result: the first column of
        /// the first row, or null for statements such as INSERT that return no rows.
        /// </summary>
        public object Query(string sql, params SqlParameter[] parameters)
        {
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand(sql, connection))
                {
                    command.Parameters.AddRange(parameters);
                    return command.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Starts one more server process; settings are "key=value" lines overriding Torretra.config,
        /// or "-name" dropping that configuration.
        /// </summary>
        public ServerProcess StartServer(params string[] settings)
        {
            // The port is chosen before the config is written, since the config carries it as
            // port_NR_NCC; the process joins servers even if it exited during start.
            int port = FreePort();
            ServerProcess started = new ServerProcess(port, WriteConfig(port, settings));
            servers.Add(started);
            return started;
        }

        /// <summary>
        /// The fixed connection and port settings come first and the caller's after them, so a
        /// caller's Connection_MWS overwrites the default one.
        /// </summary>
        public string WriteConfig(int port, string[] settings)
        {
            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Torretra.config"));
            ArrayList all = new ArrayList();
            all.Add("Connection_MWS=" + ConnectionString);
            all.Add("Connection_BOS=" + ConnectionString);
            all.Add("port_NR_NCC=" + port);
            all.AddRange(settings);
            foreach (string setting in all)
            {
                // A leading '-' removes the entry of that name from Configurations instead of
                // setting a value.
                if (setting.StartsWith("-"))
                {
                    XmlNode configuration = config.SelectSingleNode(String.Format("/Server/Configurations/add[@name='{0}']", setting.Substring(1)));
                    configuration.ParentNode.RemoveChild(configuration);
                    continue;
                }
                // Everything after the first '=' is the value, so "Connection_MWS=Data Source=…"
                // gives the key Connection_MWS and keeps the '=' signs inside the connection
                // string.
                string key = setting.Substring(0, setting.IndexOf('='));
                XmlElement node = (XmlElement)config.SelectSingleNode(String.Format("/Server/AppSettings/add[@key='{0}']", key));
                // A key missing from the template is appended as a new add element under
                // AppSettings.
                if (node == null)
                {
                    node = config.CreateElement("add");
                    node.SetAttribute("key", key);
                    config.SelectSingleNode("/Server/AppSettings").AppendChild(node);
                }
                node.SetAttribute("value", setting.Substring(key.Length + 1));
            }
            // Named after the port, so configs of servers running side by side don't overwrite
            // each other.
            string path = Path.Combine(workDirectory, String.Format("Torretra.{0}.config", port));
            config.Save(path);
            return path;
        }

        /// <summary>
        /// Port 0 lets the system pick a free loopback port; the listener is stopped at once so the
        /// caller can bind it.
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Server processes are stopped before the database they connect to.
        /// </summary>
        public void Dispose()
        {
            foreach (ServerProcess started in servers)
            {
                started.Dispose();
            }
            database.Dispose();
        }

        internal static void RegisterClientChannel()
        {
            lock (channelLock)
            {
                if (!channelRegistered)
                {
                    // Port 0 makes the channel also listen on a free loopback port, which is where
                    // the server reaches client objects passed to it as callbacks.
                    Hashtable properties = new Hashtable();
                    properties["name"] = "tests";
                    properties["port"] = 0;
                    properties["bindTo"] = "127.0.0.1";
                    BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
                    // Full type filtering on the incoming side lets the server's callbacks pass
                    // object references and serializable arguments such as EventArgs.
                    serverProvider.TypeFilterLevel = TypeFilterLevel.Full;
                    ChannelServices.RegisterChannel(new TcpChannel(properties, new BinaryClientFormatterSinkProvider(), serverProvider), false);
                    channelRegistered = true;
                }
            }
        }
    }

    /// <summary>
    /// A server process: mono Torretra.MWS.Server.exe -config=FILE, with MONO_IOMAP=all.
    /// </summary>
    public class ServerProcess : IDisposable
    {
        private readonly int port;
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();
        private readonly ManualResetEvent published = new ManualResetEvent(false);
        private IRemoteObjFactory factory;

        public ServerProcess(int port, string configPath)
        {
            this.port = port;
            // The server binary is expected in the sibling Server build directory: each "tests"
            // path segment of the base directory is replaced by "Server".
            string directory = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.DirectorySeparatorChar + "tests" + Path.DirectorySeparatorChar, Path.DirectorySeparatorChar + "Server" + Path.DirectorySeparatorChar);
            // Both paths are quoted so directories with spaces stay single arguments.
            ProcessStartInfo info = new ProcessStartInfo("mono", String.Format("\"{0}\" \"-config={1}\"", Path.Combine(directory, "Torretra.MWS.Server.exe"), configPath));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            process = new Process();
            process.StartInfo = info;
            // Both streams go through OnOutput, which keeps the text for Output and sets published
            // on the ready line.
            process.OutputDataReceived += OnOutput;
            process.ErrorDataReceived += OnOutput;
            process.EnableRaisingEvents = true;
            // Exiting also sets the event, so a server that fails during start ends the wait at
            // once rather than after the timeout.
            process.Exited += delegate(object sender, EventArgs e) { published.Set(); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Waits up to two minutes; on timeout the constructor still returns, with the process
            // left running.
            published.WaitOne(120000);
            if (process.HasExited)
            {
                // Without a timeout, WaitForExit also waits for both streams' readers to reach their end.
                process.WaitForExit();
            }
        }

        public int Port
        {
            get { return port; }
        }

        public bool HasExited
        {
            get { return process.HasExited; }
        }

        public string Output
        {
            get
            {
                // Lines arrive on the reader threads, so the builder is read under the same lock
                // OnOutput appends under.
                lock (output)
                {
                    return output.ToString();
                }
            }
        }

        public IRemoteObjFactory Factory
        {
            get
            {
                // Activator.GetObject only builds a proxy, so nothing is connected until a member
                // is used; the channel must be registered first for the callbacks.
                if (factory == null)
                {
                    ServerFixture.RegisterClientChannel();
                    factory = (IRemoteObjFactory)Activator.GetObject(typeof(IRemoteObjFactory), String.Format("tcp://127.0.0.1:{0}/RemoteObjFactory.rem", port));
                }
                return factory;
            }
        }

        public IAppServerGlobal Remote
        {
            get { return Factory.AppServer; }
        }

        public void Dispose()
        {
            // A server that already exited is left alone; otherwise it is killed and given ten
            // seconds to exit.
            if (!process.HasExited)
            {
                process.Kill();
                process.WaitForExit(10000);
            }
        }

        private void OnOutput(object sender, DataReceivedEventArgs e)
        {
            // Null Data marks the end of a stream and is skipped.
            if (e.Data != null)
            {
                lock (output)
                {
                    output.AppendLine(e.Data);
                }
                if (e.Data.StartsWith("Server published"))
                {
                    published.Set();
                }
            }
        }
    }
}
