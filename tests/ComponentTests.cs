/*
 * Exercises the server's component proxies with Probe as the running code. One test builds a Probe
 * chain in this process and runs it three ways: through the command executor, through a typed
 * interface proxy, and as a serialized copy. The other test starts three extra server processes
 * and checks which server runs a chain for Client and AutomationManager proxies. Probe.Add adds
 * the component's start value to its ref argument, and reports whether the component the server
 * calls current is also found online under its own ID.
 */
namespace Torretra.MWS.Tests
{
    using System;
    using System.Reflection;
    using Torretra.MWS.Common.Interfaces;
    using Torretra.MWS.Server.Core;
    using Xunit;

    /// <summary>
    /// Probe does not implement this interface, yet the test expects the proxy from
    /// GetComponentProxy to carry an Add call with this signature to the component.
    /// </summary>
    public interface IProbe
    {
        string Add(ref int value, out Guid running);
    }

    public class Probe
    {
        private readonly int start;

        public Probe(int start)
        {
            this.start = start;
        }

        public Probe Child
        {
            // Each read gives a new Probe with ten times the start, so root Probe(3) gives a child
            // that starts at 30.
            get { return new Probe(start * 10); }
        }

        public string Add(ref int value, out Guid running)
        {
            // The ref value grows by the start: with start 30, 5 becomes 35 and 1 becomes 31, as
            // the test asserts.
            value += start;
            IAppServerProxy server = Global.GetInstance().AppServerProxyFactory.GetAppServerProxyFromType(AppServerType.Server);
            IAppServerComponent current = server.GetCurrentOnlineComponent();
            running = current.ComponentID;
            // "online" means the component reported as current is the one found online under its
            // ID; the test expects this during a run, and both lookups to give null once the run
            // is over.
            return server.GetOnlineComponent(running) == current ? "online" : "lost";
        }
    }

    [Collection("Server")]
    public class ComponentTests
    {
        /// <summary>
        /// These flags go into GetAppServerComponent as an int; with CreateInstance, the trailing 3
        /// becomes Probe's constructor argument, which the copy's ComponentArguments later show.
        /// </summary>
        private const int createFlags = (int)(BindingFlags.CreateInstance | BindingFlags.Instance | BindingFlags.Public);
        private readonly ServerFixture fixture;

        public ComponentTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void ServerProxyRunsAComponentChainHereWithItsRefAndOutArguments()
        {
            IAppServerProxy server = fixture.Local.AppServerProxyFactory.GetAppServerProxyFromType(AppServerType.Server);
            IAppServerComponent root = server.GetAppServerComponent(null, typeof(Probe).AssemblyQualifiedName, createFlags, 3);
            // The child component reads root's Child property, so commands on it run on a Probe
            // whose start is 30.
            IAppServerComponent child = root.GetAppServerComponent("Child", null, 0);
            // Slot 0 carries the ref int in and its sum out; slot 1 stands for the out Guid, null
            // going in and the running component's ID coming out.
            object[] arguments = new object[] { 5, null };
            object[] executionData;
            Assert.Equal("online", child.ComponentExecutor.ExecuteCommand("Add", 0, ref arguments, out executionData));
            Assert.Equal(new object[] { 35, child.ComponentID }, arguments);
            // After ExecuteCommand returns, nothing is current and the child is no longer online,
            // so that state lasts only for the call.
            Assert.Null(server.GetCurrentOnlineComponent());
            Assert.Null(server.GetOnlineComponent(child.ComponentID));

            IProbe probe = server.GetComponentProxy<IProbe>(child);
            int value = 1;
            Guid running;
            Assert.Equal("online", probe.Add(ref value, out running));
            Assert.Equal(31, value);
            Assert.Same(child, server.GetComponentReal(probe));

            // The round trip must keep the ID, name, parent and constructor arguments; running the
            // copy rebuilds Probe(3).Child, so 0 plus 30 gives 30.
            IAppServerComponent copy = server.DeserializeAppServerComponent(server.SerializeAppServerComponent(child));
            Assert.Equal(child.ComponentID, copy.ComponentID);
            Assert.Equal("Child", copy.ComponentName);
            Assert.Equal(root.ComponentID, copy.ParentComponent.ComponentID);
            Assert.Equal(new object[] { 3 }, copy.ParentComponent.ComponentArguments);
            arguments = new object[] { 0, null };
            copy.ComponentExecutor.ExecuteCommand("Add", 0, ref arguments, out executionData);
            Assert.Equal(30, arguments[0]);

            // Probe has no CompareTo, so a call through an IComparable proxy must fail with a
            // message that names the command.
            IComparable lacking = server.GetComponentProxy<IComparable>(root);
            Exception error = Assert.ThrowsAny<Exception>(delegate() { lacking.CompareTo(null); });
            Assert.Contains("cannot execute command [CompareTo]", error.Message);
        }

        [Fact]
        public void ClientAndAutomationManagerProxiesRunTheChainOnTheOtherServer()
        {
            // The free port becomes here's port_NR_NCC_DE and lost's port_NC; the fixture server's
            // port_NR_NCC value is here's port_NC and exchanger's port_NR_NCC_DE.
            int other = ServerFixture.FreePort();
            string main = fixture.Remote.AppSetting("port_NR_NCC").ToString();
            using (ServerProcess here = fixture.StartServer("port_NC=" + main, "port_NR_NCC_DE=" + other))
            using (ServerProcess exchanger = fixture.StartServer("-Configuration_DE", "port_NR_NCC_DE=" + main))
            using (ServerProcess lost = fixture.StartServer("port_NC=" + other, "AppServersConnectionExceptionsMaxCount=1"))
            {
                Guid mainServer = fixture.Remote.ServerIdentifier;
                // A Client chain from here and an AutomationManager chain from exchanger are
                // expected to run on the fixture server, while here's AutomationManager chain runs
                // on here itself.
                Assert.Equal(mainServer, RunChain(here.Remote, AppServerType.Client));
                Assert.Equal(here.Remote.ServerIdentifier, RunChain(here.Remote, AppServerType.AutomationManager));
                Assert.Equal(mainServer, RunChain(exchanger.Remote, AppServerType.AutomationManager));
                // lost reaches here only through the free port, and its
                // AppServersConnectionExceptionsMaxCount is 1; a Client chain from it is expected
                // to throw.
                Assert.ThrowsAny<Exception>(delegate() { RunChain(lost.Remote, AppServerType.Client); });
            }
        }

        /// <summary>
        /// Runs Global.GetInstance().ServerIdentifier through the proxy: the identifier of the server that ran it.
        /// </summary>
        private static object RunChain(IAppServerGlobal global, AppServerType type)
        {
            IAppServerProxy proxy = global.AppServerProxyFactory.GetAppServerProxyFromType(type);
            // Static InvokeMethod flags make the root the result of calling Global.GetInstance on
            // the target server, not a new Global; ServerIdentifier is then read from it with no
            // arguments.
            IAppServerComponent root = proxy.GetAppServerComponent("GetInstance", typeof(Global).AssemblyQualifiedName, (int)(BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod));
            object[] arguments = new object[0];
            object[] executionData;
            return root.ComponentExecutor.ExecuteCommand("ServerIdentifier", 0, ref arguments, out executionData);
        }
    }
}
