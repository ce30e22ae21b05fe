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
    /// <summary>Serves TDS 7.4 on 127.0.0.1 with the data in a SQLite file; tests start it in their process.</summary>
    public sealed class StandInServer : IDisposable
    {
        private static readonly Regex GoLine = new Regex(@"^[ \t]*GO[ \t]*;?[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        private readonly List<TdsSession> sessions = new List<TdsSession>();
        private SqlEngine engine;
        private TcpListener listener;
        private int port;
        private int nextSpid = 50;

        /// <summary>The TCP port served (the one chosen by the system when Start was given 0).</summary>
        public int Port
        {
            get { return port; }
        }

        public string ConnectionString
        {
            get { return String.Format("Data Source=127.0.0.1,{0};Initial Catalog=MWS;User ID=sa;Password=x", port); }
        }

        public void Start(int port, string dbFile, params string[] scripts)
        {
            engine = new SqlEngine(dbFile);
            foreach (string script in scripts ?? new string[0])
            {
                ExecuteScript(File.ReadAllText(script));
            }
            // Accepts connections on the loopback address only, unlike SQL Server, which over TCP
            // can take clients from other machines.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            this.port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Thread accept = new Thread(AcceptLoop);
            accept.IsBackground = true;
            accept.Start();
        }

        /// <summary>Runs batches split at GO lines; "already exists" (a second start) is logged and skipped.</summary>
        public void ExecuteScript(string script)
        {
            foreach (string batch in GoLine.Split(script))
            {
                try
                {
                    engine.Enter(this);
                    new TSqlRunner(engine, new TdsResponse(), batch).Run();
                }
                catch (Exception ex)
                {
                    string message = TdsSession.MessageOf(ex);
                    if (!message.Contains("already exists") && !message.Contains("UNIQUE constraint failed"))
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

        /// <summary>Accepts clients, one thread each, until Stop stops the listener.</summary>
        private void AcceptLoop()
        {
            TcpListener current = listener;
            try
            {
                while (true)
                {
                    TdsSession session = new TdsSession(this, engine, current.AcceptTcpClient(), ++nextSpid);
                    lock (sessions)
                    {
                        sessions.Add(session);
                    }
                    Thread thread = new Thread(session.Run);
                    thread.IsBackground = true;
                    thread.Start();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
