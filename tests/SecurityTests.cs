/*
 * Tests, against the remote server, the security calls that read users and rights from the
 * database and the session calls that log clients on, send them messages and events, and drop
 * them. Sessions come from Logon with UserInfo values built by User. RecordingClient is passed to
 * the server as a marshal-by-reference callback target, so its methods run on remoting threads and
 * queue what they receive until the test reads it with Next. Each test uses its own range of user
 * IDs, which keeps their rows and sessions apart in the shared database and server.
 */
namespace Torretra.MWS.Tests
{
    using System;
    using System.Collections;
    using System.Data.SqlClient;
    using System.Runtime.Remoting.Messaging;
    using System.Threading;
    using Torretra.MWS.Common.Data;
    using Torretra.MWS.Common.Interfaces;
    using Xunit;

    [Collection("Server")]
    public class SecurityTests
    {
        private readonly ServerFixture fixture;

        public SecurityTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void PasswordsDomainUsersAndRightsComeFromTheDatabase()
        {
            // User 4101 gets a password, a domain login, and a Sales right with State 1, Flags 4
            // and Locked 1; the assertions below map these columns to Allowed, the flags value and
            // the locked answer.
            fixture.Query("INSERT INTO Users (ID, Password, Domain, DomainUserName) VALUES (@id, @password, @domain, @name)",
                new SqlParameter("@id", 4101), new SqlParameter("@password", "secret"), new SqlParameter("@domain", "SHOP"), new SqlParameter("@name", "anna"));
            fixture.Query("INSERT INTO UserRights (UserID, RightName, State, Flags, Locked) VALUES (@id, @right, 1, 4, 1)",
                new SqlParameter("@id", 4101), new SqlParameter("@right", "Sales"));
            ISecurityManager security = (ISecurityManager)fixture.Remote;

            Assert.True(security.CheckPassword(4101, "secret"));
            Assert.False(security.CheckPassword(4101, "wrong"));
            Assert.True(security.CheckWindowsAuthentication("SHOP", "anna"));
            Assert.False(security.CheckWindowsAuthentication("SHOP", "nobody"));
            Assert.Equal(4101, security.GetUserId("SHOP", "anna"));
            Assert.Equal(UserRightState.Allowed, security.GetRightState(4101, "Sales"));
            UserRightFlags flags;
            Assert.Equal(UserRightState.Allowed, security.GetRightState(4101, "Sales", out flags));
            Assert.Equal((UserRightFlags)4, flags);
            Assert.True(security.GetFuctionLocked(4101, "Sales"));
            // A right with no row for the user comes back Denied, with no flags and not locked.
            Assert.Equal(UserRightState.Denied, security.GetRightState(4101, "Returns", out flags));
            Assert.Equal(UserRightFlags.None, flags);
            Assert.False(security.GetFuctionLocked(4101, "Returns"));
        }

        [Fact]
        public void ALoggedOnClientReceivesMessagesAndEvents()
        {
            IAppServerGlobal remote = fixture.Remote;
            RecordingClient client = new RecordingClient();
            // This UserInfo has no domain login, so the session's name is the numeric ID itself.
            IUserSession session = remote.Logon(client, User(4201, "till1", null, null));
            // One line per session: name, the ID in brackets, host and address, separated by tabs
            // and ended by a newline.
            Assert.Equal(String.Format("4201 [4201]\ttill1\t10.0.0.1{0}", Environment.NewLine), remote.GetSessionInfo(4201));
            // The client went to the server as a remoting reference, so the object handed back
            // unmarshals to the same local RecordingClient.
            Assert.Same(client, remote.GetClientObject(session));
            try
            {
                // CurrentSession is taken from the logical call context slot "UserSession", which
                // flows with the remote call; freeing it in finally keeps later calls on this
                // thread from carrying the session.
                CallContext.LogicalSetData("UserSession", session);
                Assert.Equal("4201", remote.CurrentSession.UserName);
            }
            finally
            {
                CallContext.FreeNamedDataSlot("UserSession");
            }

            // A format string with arguments; whichever ReceiveMessage overload the server calls,
            // Next yields the formatted text, a bar and the caption.
            remote.SendMessageToClient(session, "{0} items", "Stock", 3);
            // Deliveries are read in the order sent; the queue holds any that arrive before the
            // test asks.
            Assert.Equal("3 items|Stock", client.Next());
            remote.SendMessageToClient(4201, "hello", "Note");
            Assert.Equal("hello|Note", client.Next());
            remote.SendMessageToAllClient("to all", "Note");
            Assert.Equal("to all|Note", client.Next());
            // The event is recorded by the sender's text, here the sender string passed to
            // SendEventToClient.
            remote.SendEventToClient(4201, "shop", EventArgs.Empty);
            Assert.Equal("event shop", client.Next());
            remote.SendEventToAllClient("office", EventArgs.Empty);
            Assert.Equal("event office", client.Next());

            // After removal the session list for 4201 is empty, and a send to that user must still
            // complete without an exception or the test fails.
            remote.RemoveSession(session);
            Assert.Equal("", remote.GetSessionInfo(4201));
            remote.SendMessageToClient(4201, "gone", "Note");
        }

        [Fact]
        public void DisconnectsRemoveSessionsAndRestrictionRefusesLogons()
        {
            IAppServerGlobal remote = fixture.Remote;
            // The admin logs on with a domain login, so its name shows as user@domain; the two
            // till sessions are there to be disconnected.
            IUserSession admin = remote.Logon(new RecordingClient(), User(4301, "office", "anna", "SHOP"));
            remote.Logon(new RecordingClient(), User(4302, "till2", null, null));
            remote.Logon(new RecordingClient(), User(4303, "till3", null, null));

            // Disconnecting 4302 removes only that session; 4303 is still listed.
            remote.ForciblyDisconnectClient(4302);
            Assert.Equal("", remote.GetSessionInfo(4302));
            Assert.NotEqual("", remote.GetSessionInfo(4303));
            // Disconnecting all clients from the admin session spares the admin itself: the info
            // asked for with 0 is then only the admin's line.
            remote.ForciblyDisconnectAllClient(admin);
            Assert.Equal(String.Format("anna@SHOP [4301]\toffice\t10.0.0.1{0}", Environment.NewLine), remote.GetSessionInfo(0));

            // While restricted, Logon throws InvalidOperationException with "restricted" in its
            // message; the finally lifts the restriction even if an assertion fails, since the
            // server is shared with later tests.
            remote.RestrictNewConnections(true);
            try
            {
                Exception refused = Assert.Throws<InvalidOperationException>(delegate { remote.Logon(new RecordingClient(), User(4304, "till4", null, null)); });
                Assert.Contains("restricted", refused.Message);
            }
            finally
            {
                remote.RestrictNewConnections(false);
            }
            // The same user can log on once the restriction is lifted; this session and the
            // admin's are then removed.
            remote.RemoveSession(remote.Logon(new RecordingClient(), User(4304, "till4", null, null)));
            remote.RemoveSession(admin);
        }

        /// <summary>
        /// Builds logon data with a fixed address; a null domain user name makes the session show
        /// its numeric ID.
        /// </summary>
        private static UserInfo User(int id, string host, string domainUserName, string domain)
        {
            UserInfo info = new UserInfo();
            info.userId = id;
            info.hostName = host;
            info.ipAddr = "10.0.0.1";
            info.domainUserName = domainUserName;
            info.userDomain = domain;
            return info;
        }

        /// <summary>
        /// Receives the server's callbacks over remoting, so it derives from MarshalByRefObject and
        /// its methods run on threads other than the test's.
        /// </summary>
        public class RecordingClient : MarshalByRefObject, ITorretraClient
        {
            /// <summary>
            /// Formatted calls in arrival order; the queue is also the monitor that Record and Next
            /// lock and signal on.
            /// </summary>
            private readonly Queue calls = new Queue();

            public void ReceiveMessage(string msg, string caption)
            {
                Record(msg + "|" + caption);
            }

            public void ReceiveMessage(string msg, string caption, params object[] args)
            {
                Record(String.Format(msg, args) + "|" + caption);
            }

            public void ReceiveEvent(object sender, EventArgs data)
            {
                Record("event " + sender);
            }

            /// <summary>
            /// Monitor.Wait releases the lock so Record can enqueue, and waits once, up to ten
            /// seconds; with nothing queued it returns null, so the caller's assertion fails
            /// instead of hanging.
            /// </summary>
            public string Next()
            {
                lock (calls)
                {
                    if (calls.Count == 0)
                    {
                        Monitor.Wait(calls, 10000);
                    }
                    return calls.Count == 0 ? null : (string)calls.Dequeue();
                }
            }

            private void Record(string call)
            {
                lock (calls)
                {
                    calls.Enqueue(call);
                    Monitor.PulseAll(calls);
                }
            }
        }
    }
}
