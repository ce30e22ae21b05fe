/*
 * Starts the back end and keeps it running until Ctrl+C. Start initializes the global server state
 * with a new Guid and the command line, opens a remoting channel on the protocol and port read
 * from its settings, and publishes RemoteObjFactory as a singleton at RemoteObjFactory.rem. Main
 * then blocks, and disposes the global instance once it is stopped.
 */
namespace Torretra.MWS.Server
{
    using System;
    using System.Runtime.Remoting;
    using System.Threading;
    using Torretra.Helpers.Remoting;
    using Torretra.MWS.Common.Interfaces;
    using Torretra.MWS.Server.Core;

    /// <summary>
    /// The start of the back end: builds the server object and publishes RemoteObjFactory.rem.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            Start(args);
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e)
            {
                // Cancelling the default termination lets Main's thread wake from WaitOne and
                // dispose the global instance, rather than the process ending at once.
                e.Cancel = true;
                stop.Set();
            };
            stop.WaitOne();
            ((IDisposable)Global.GetInstance()).Dispose();
        }

        public static void Start(string[] args)
        {
            Global.Initialize(Guid.NewGuid(), args);
            IAppServerGlobal global = Global.GetInstance();
            string protocol = (string)global.AppSetting("protocol_NR_NCC");
            string port = (string)global.AppSetting("port_NR_NCC");
            RemotingHelper.Current.RegisterServerChannel("Torretra.MWS.Server", protocol, int.Parse(port));
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(RemoteObjFactory), "RemoteObjFactory.rem", WellKnownObjectMode.Singleton);
            Console.WriteLine("Server published at {0}://127.0.0.1:{1}/RemoteObjFactory.rem", protocol, port);
        }
    }
}
