// Stand-in for Microsoft SQL Server: listens on 127.0.0.1, one thread per client connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// A small stand-in for Microsoft SQL Server: serves TDS 7.4 on 127.0.0.1 and keeps the data in a SQLite file.
    /// Tests start it inside their process and connect with <see cref="ConnectionString"/>.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        private static readonly Regex GoLine = new Regex(@"^[ \t]*GO[ \t]*;?[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        private readonly List<TdsSession> sessions = new List<TdsSession>();
        private SqlEngine engine;
        private TcpListener listener;
        private int port;
        private int nextSpid = 51;

        /// <summary>The TCP port served (the one chosen by the system when Start was given 0).</summary>
        public int Port
        {
            get { return port; }
        }

        /// <summary>A SqlClient connection string for this server.</summary>
        public string ConnectionString
        {
            get { return String.Format("Data Source=127.0.0.1,{0};Initial Catalog=MWS;User ID=sa;Password=x;Pooling=true", port); }
        }

        /// <summary>Opens (or creates) the SQLite file, runs the scripts (batches split at GO lines) and starts listening.</summary>
        public void Start(int port, string dbFile, params string[] scripts)
        {
            engine = new SqlEngine(dbFile);
            engine.Open();
            if (scripts != null)
            {
                foreach (string script in scripts)
                {
                    ExecuteScript(File.ReadAllText(script));
                }
            }
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            this.port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Thread accept = new Thread(AcceptLoop);
            accept.IsBackground = true;
            accept.Start();
        }

        /// <summary>Runs T-SQL batches separated by GO lines; "already exists" errors are logged and skipped.</summary>
        public void ExecuteScript(string script)
        {
            foreach (string batch in GoLine.Split(script))
            {
                if (batch.Trim().Length == 0)
                {
                    continue;
                }
                engine.Enter(this);
                try
                {
                    new TSqlRunner(engine, null, new TdsResponse(null)).RunBatch(batch, TSqlRunner.NewVariables());
                }
                catch (Exception ex)
                {
                    string message = TdsSession.MessageOf(ex);
                    if (message.IndexOf("already exists", StringComparison.OrdinalIgnoreCase) < 0 && message.IndexOf("UNIQUE constraint failed", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        throw new InvalidOperationException(String.Format("Script batch failed: {0}\n{1}", message, batch), ex);
                    }
                    Console.Error.WriteLine("SQL Server stand-in: ignored at start: {0}", message);
                }
                finally
                {
                    engine.Exit();
                }
            }
        }

        /// <summary>Stops listening, drops the client connections and closes the SQLite file.</summary>
        public void Stop()
        {
            if (listener != null)
            {
                listener.Stop();
                listener = null;
            }
            lock (sessions)
            {
                foreach (TdsSession session in sessions)
                {
                    session.Close();
                }
                sessions.Clear();
            }
            if (engine != null)
            {
                engine.Close();
                engine = null;
            }
        }

        #region IDisposable

        public void Dispose()
        {
            Stop();
        }

        #endregion

        internal void Remove(TdsSession session)
        {
            lock (sessions)
            {
                sessions.Remove(session);
            }
        }

        private void AcceptLoop()
        {
            TcpListener current = listener;
            while (true)
            {
                TcpClient client;
                try
                {
                    client = current.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                TdsSession session = new TdsSession(this, engine, client, Interlocked.Increment(ref nextSpid));
                lock (sessions)
                {
                    sessions.Add(session);
                }
                Thread thread = new Thread(session.Run);
                thread.IsBackground = true;
                thread.Start();
            }
        }
    }
}
