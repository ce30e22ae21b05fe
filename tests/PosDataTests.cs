/*
 * Checks the server's point-of-sale data calls through the fixture's remoting client, against rows
 * the tests write straight into the database with fixture.Query. All classes of the "Server"
 * collection share one database and one server process, so each test uses its own POS numbers,
 * user IDs and articles. Here only the POS computer test empties its table first. Answers that may
 * reach the client only after a delay are polled rather than read once.
 */
namespace Torretra.MWS.Tests
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Threading;
    using Torretra.MWS.Common.Data;
    using Torretra.MWS.Common.Interfaces;
    using Xunit;

    /// <summary>
    /// xUnit hands every class of this collection the same ServerFixture and runs them one after
    /// another, so rows written here stay visible to the other test classes.
    /// </summary>
    [Collection("Server")]
    public class PosDataTests
    {
        private readonly ServerFixture fixture;

        public PosDataTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void PosComputersAreListedAndAChangeShowsAfterASecond()
        {
            // The fixture's remote server object also serves the POS stock calls, so it is cast
            // rather than fetched through another call.
            IStockServicePOS stock = (IStockServicePOS)fixture.Remote;
            // Emptying the table makes the exact row counts below hold whatever earlier tests
            // inserted.
            fixture.Query("DELETE FROM PosComputers");
            fixture.Query("INSERT INTO PosComputers(PosNumber, ComputerName) VALUES(@n, @c)", new SqlParameter("@n", 1), new SqlParameter("@c", "POS-1"));
            DataTable computers = null;
            // Polls up to 50 times at 200 ms, about ten seconds in all, until the answer holds
            // exactly the one inserted row; if it never does, the read of Rows[0] below fails or
            // throws.
            for (int i = 0; i < 50 && (computers == null || computers.Rows.Count != 1); i++)
            {
                Thread.Sleep(200);
                computers = (DataTable)stock.GetPosComputers();
            }
            Assert.Equal("POS-1", computers.Rows[0]["ComputerName"]);

            // The second computer is added after the first list was seen, so the next loop shows
            // that a later change also reaches the client.
            fixture.Query("INSERT INTO PosComputers(PosNumber, ComputerName) VALUES(@n, @c)", new SqlParameter("@n", 2), new SqlParameter("@c", "POS-2"));
            // computers is no longer null here, so only the count is checked; the assertion then
            // reads POS-2 at index 1, so the list must come back in PosNumber order.
            for (int i = 0; i < 50 && computers.Rows.Count != 2; i++)
            {
                Thread.Sleep(200);
                computers = (DataTable)stock.GetPosComputers();
            }
            Assert.Equal("POS-2", computers.Rows[1]["ComputerName"]);
            // Counts the rows through the server's DataManager on the named connection, a path
            // separate from the POS call.
            Assert.Equal(2, Convert.ToInt32(fixture.Remote.DataManagerObject.GetScalarValueForConnection("SELECT COUNT(*) FROM PosComputers", "Connection_MWS")));
            // A third route to the same list: a procedure-based data service named by assembly,
            // type and procedure, whose first table must hold both rows.
            DataSet viaService = (DataSet)fixture.Remote.DataManagerObject.GetDataService("Torretra.MWS.Server.Data", "Torretra.MWS.Server.Data.ProcedureBasedDataService", "sp_GetPosComputers").GetData();
            Assert.Equal(2, viaService.Tables[0].Rows.Count);
        }

        [Fact]
        public void LastTicketsDataGivesTheLastNumbersOrOneForAPosWithoutTickets()
        {
            // POS 7 gets two tickets. The expected answer is the whole shift-4 row (4, 2, 901),
            // although ticket 40 is larger, so the call returns one row's values and not a maximum
            // per column; POS 8's row must not leak in.
            fixture.Query("INSERT INTO Tickets(PosNumber, ShiftNo, TicketNo, MfNo) VALUES(7, 3, 40, 900)");
            fixture.Query("INSERT INTO Tickets(PosNumber, ShiftNo, TicketNo, MfNo) VALUES(7, 4, 2, 901)");
            fixture.Query("INSERT INTO Tickets(PosNumber, ShiftNo, TicketNo, MfNo) VALUES(8, 9, 9, 9)");
            int shift, ticket, mf;
            // Return code 0 means a ticket was found; POS 70 has none and answers 1.
            Assert.Equal(0, fixture.Remote.GetLastTicketsData(7, out shift, out ticket, out mf));
            Assert.Equal(new int[] { 4, 2, 901 }, new int[] { shift, ticket, mf });
            Assert.Equal(1, fixture.Remote.GetLastTicketsData(70, out shift, out ticket, out mf));
        }

        [Fact]
        public void ItemCountIsGivenInUnitsOrMinimalUnitsAndUnknownArticlesAnswerOne()
        {
            IStockServicePOS stock = (IStockServicePOS)fixture.Remote;
            // 5 units with UnitRatio 12, so the count in minimal units is 5 × 12 = 60.
            fixture.Query("INSERT INTO Stock(artno, Quantity, UnitRatio) VALUES(@a, 5, 12)", new SqlParameter("@a", "A-100"));
            int result;
            Assert.Equal(5d, stock.GetItemCount("A-100", false, out result));
            Assert.Equal(0, result);
            Assert.Equal(60d, stock.GetItemCount("A-100", true, out result));
            Assert.Equal(0, result);
            // An unknown article answers a count of 0 together with result code 1.
            Assert.Equal(0d, stock.GetItemCount("NONE", false, out result));
            Assert.Equal(1, result);
        }

        [Fact]
        public void FolderTreesKeepWhatRightsLocationAndConfigurationsAllow()
        {
            // User 501 holds the Stock right with State 1 and Audit with State 0; folders naming a
            // RightName are kept or dropped by these rows.
            fixture.Query("INSERT INTO UserRights(UserID, RightName, State, Flags, Locked) VALUES(501, 'Stock', 1, 0, 0)");
            fixture.Query("INSERT INTO UserRights(UserID, RightName, State, Flags, Locked) VALUES(501, 'Audit', 0, 0, 0)");
            // Each string fills ID, ParentID, Name, RightName, ServerLocation and Configuration;
            // the insert below appends the language 'xx'.
            string[] folders = new string[]
            {
                "1, NULL, 'Root', NULL, NULL, NULL", "2, 1, 'Stock', 'Stock', NULL, NULL", "3, 1, 'Audit', 'Audit', NULL, NULL",
                "4, 1, 'Head office', NULL, 0, NULL", "5, 1, 'Shop', NULL, 1, 'Configuration_DE'", "6, 1, 'Other', NULL, NULL, 'Configuration_X'"
            };
            foreach (string folder in folders)
            {
                fixture.Query(String.Format("INSERT INTO Folders(ID, ParentID, Name, RightName, ServerLocation, Configuration, Language) VALUES({0}, 'xx')", folder));
            }
            // Folder 7 is in another language, so it appears only for "yy" requests.
            fixture.Query("INSERT INTO Folders(ID, ParentID, Name, Language) VALUES(7, NULL, 'Sakne', 'yy')");
            IFolderTreeBuilder builder = (IFolderTreeBuilder)fixture.Remote;

            // Audit drops out for lack of the right, while both configuration-tied folders stay,
            // so this overload does not filter by configuration.
            Assert.Equal("Root Stock Head office Shop Other", Names(builder.CreateFolderTreeData(501, "xx")));
            // Asking for ServerLocation.Store also drops Head office, whose ServerLocation is 0,
            // while Shop (1) and Other (NULL) stay.
            Assert.Equal("Root Stock Shop Other", Names(builder.CreateFolderTreeData(501, "xx", ServerLocation.Store)));
            // The overload without a user ignores rights, so Audit comes back, and keeps only
            // folders whose Configuration is NULL or listed: Other, tied to Configuration_X, drops
            // out.
            Assert.Equal("Root Stock Audit Head office Shop", Names(builder.CreateFolderTreeData("xx", new string[] { "Configuration_DE" })));
            IFolderTreeData[] other = builder.CreateFolderTreeData(501, "yy");
            Assert.Equal("Sakne", other[0].Name);
            Assert.Equal(7, other[0].ID);
            // Index 1 is Stock, whose ParentID must be Root's ID.
            Assert.Equal(1, builder.CreateFolderTreeData(501, "xx")[1].ParentID);
        }

        /// <summary>
        /// Joins the names in array order with single spaces, so each assertion checks both which
        /// folders came back and their order.
        /// </summary>
        private static string Names(IFolderTreeData[] folders)
        {
            string[] names = new string[folders.Length];
            for (int i = 0; i < folders.Length; i++)
            {
                names[i] = folders[i].Name;
            }
            return String.Join(" ", names);
        }
    }
}
