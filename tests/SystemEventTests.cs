/*
 * Tests an event API that merges manually entered events with read-only outage events, which are
 * flagged by IsITOA. The helpers add manual events as "engineer" and read back their IDs. They
 * also run searches and return the result IDs as a comma-joined string, so each test can compare
 * the whole result order in one assertion. The tests cover sort order and filters across both
 * lists, and which edits the API refuses for outage events or lower roles. They also check where
 * outage causes and notes are stored, and that search falls back when the outage database fails.
 */
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LSCVSReport.Tests
{
    /// <summary>
    /// The outage sample rows: 1001 (2021-03-04, 138 kV, Riverside 138kV), 1002 (2021-05-20 14:30,
    /// 69 kV, Northgate 69kV, TREE), 1003 (2021-07-11, no equipment, Eastfield).
    /// </summary>
    public class SystemEventTests : ApiTest
    {
        #region [ Helpers ]

        /// <summary>
        /// Asserts that the add succeeded, then takes the largest ManualSystemEvent ID as the new
        /// event's ID. This relies on each added row getting a higher ID than any before it.
        /// </summary>
        private int AddEvent(string startDate, string startTime, string description, double voltage, string cause = null)
        {
            Assert.Equal(HttpStatusCode.OK, Send("POST", "SystemEvent/Add", new { StartDate = startDate, StartTime = startTime, Description = description, Owner = "Planning", Voltage = voltage, LSCVSCause = cause, Note = "" }, "engineer").StatusCode);
            return Convert.ToInt32(Query("SELECT MAX(ID) FROM ManualSystemEvent").Rows[0][0]);
        }

        /// <summary>
        /// Returns the parsed response without checking Error, so a test can inspect a failed
        /// search itself.
        /// </summary>
        private JToken Search(string orderBy, bool ascending, params object[] searches)
        {
            return Read(Send("POST", "SystemEvent/Search", new { Searches = searches, OrderBy = orderBy, Ascending = ascending }));
        }

        /// <summary>
        /// Fails unless Error is the empty string, then keeps the server's order. For example,
        /// manual event 1 and outage 1001 sorted by StartTime give "1001,1". An empty result gives
        /// "".
        /// </summary>
        private string IDs(string orderBy, bool ascending, params object[] searches)
        {
            JToken result = Search(orderBy, ascending, searches);
            Assert.Equal("", (string)result["Error"]);
            return string.Join(",", result["SystemEvents"].Select(item => (int)item["ID"]));
        }

        /// <summary>
        /// Matches on both ID and IsITOA because manual and outage IDs are separate series. Single
        /// throws unless exactly one event in the unfiltered list matches.
        /// </summary>
        private JToken Event(int id, bool isITOA)
        {
            return Search("StartTime", true)["SystemEvents"].Single(item => (int)item["ID"] == id && (bool)item["IsITOA"] == isITOA);
        }

        #endregion

        #region [ Jobs ]

        /// <summary>
        /// Example for StartTime ascending: 1001 (03-04), 1 (04-01), 1002 (05-20), 2 (06-01), 1003
        /// (07-11). For Voltage, 1003 has no equipment and comes first, and the ties at 69 and 138
        /// list the manual event first. For LSCVSCause, events without a cause sort before Animal
        /// and Lightning.
        /// </summary>
        [Theory]
        [InlineData("StartTime", true, "1001,1,1002,2,1003")]
        [InlineData("StartTime", false, "1003,2,1002,1,1001")]
        [InlineData("Voltage", true, "1003,1,1002,2,1001")]
        [InlineData("Description", false, "1001,1002,1003,2,1")]
        [InlineData("LSCVSCause", true, "1,1002,1003,2,1001")]
        public void Search_MergesManualAndOutageEventsInOrder(string orderBy, bool ascending, string expected)
        {
            AddEvent("2021-04-01", "10:00:00", "Breaker 69 test", 69);
            AddEvent("2021-06-01", "09:30:00", "Cap bank switch", 138, "Animal");
            // Gives outage 1001 a cause so that the LSCVSCause ordering mixes causes from both
            // lists.
            Send("POST", "SystemEvent/UpdateCause", new { ID = 1001, IsITOA = true, LSCVSCause = "Lightning" }, "engineer");

            Assert.Equal(expected, IDs(orderBy, ascending));
        }

        [Fact]
        public void Search_FiltersBothLists()
        {
            AddEvent("2021-04-01", "10:00:00", "Breaker 69 test", 69);
            AddEvent("2021-06-01", "09:30:00", "Cap bank switch", 138);

            // '*' acts as the wildcard, so "Breaker 69 test" (1) and "Northgate 69kV" (1002)
            // match.
            Assert.Equal("1,1002", IDs("StartTime", true, Filter("Description", "LIKE", "*69*")));
            Assert.Equal("1001,2", IDs("StartTime", true, Filter("Voltage", ">", "100")));
            // Manual events report ITOACause as "N/A" (see the next assertion), so only outage
            // 1002 has TREE.
            Assert.Equal("1002", IDs("StartTime", true, Filter("ITOACause", "=", "TREE")));
            Assert.Equal("1,2", IDs("StartTime", true, Filter("ITOACause", "=", "N/A")));
            // Every outage row has this owner, while the manual events were added with "Planning".
            Assert.Equal("1001,1002,1003", IDs("StartTime", true, Filter("Owner", "=", "CYREVO")));
        }

        [Fact]
        public void Add_WritesAManualEventAndRefusesOutageEvents()
        {
            int id = AddEvent("2021-04-01", "10:00:00", "Breaker test", 69, "Switching");

            JToken item = Event(id, false);
            Assert.Equal("Breaker test", (string)item["Description"]);
            // StartTime comes back with milliseconds even though it was sent as "10:00:00".
            Assert.Equal("10:00:00.000", (string)item["StartTime"]);
            Assert.Equal("Switching", (string)item["LSCVSCause"]);
            Assert.Equal("N/A", (string)item["ITOACause"]);

            // The count stays at 1, showing that the refused request wrote nothing.
            Assert.Equal(HttpStatusCode.Unauthorized, Send("POST", "SystemEvent/Add", new { IsITOA = true, StartDate = "2021-04-01", StartTime = "10:00:00" }, "engineer").StatusCode);
            Assert.Equal(1, Convert.ToInt32(Query("SELECT COUNT(*) FROM ManualSystemEvent").Rows[0][0]));
        }

        [Fact]
        public void Update_EditsAManualEventAndRefusesOutageEvents()
        {
            int id = AddEvent("2021-04-01", "10:00:00", "Breaker test", 69);

            Assert.Equal(HttpStatusCode.OK, Send("PATCH", "SystemEvent/Update", new { ID = id, StartDate = "2021-04-02", StartTime = "11:00:00", Description = "Breaker test B", Owner = "Ops", Voltage = 138, Note = "" }, "engineer").StatusCode);
            // Any request flagged IsITOA is refused, even from a role that may edit manual events.
            Assert.Equal(HttpStatusCode.Unauthorized, Send("PATCH", "SystemEvent/Update", new { ID = 1001, IsITOA = true }, "engineer").StatusCode);

            JToken item = Event(id, false);
            Assert.Equal("2021-04-02", (string)item["StartDate"]);
            Assert.Equal("Breaker test B", (string)item["Description"]);
            Assert.Equal(138.0, (double)item["Voltage"]);
        }

        [Fact]
        public void Delete_RemovesAManualEventAndRefusesOutageEvents()
        {
            int id = AddEvent("2021-04-01", "10:00:00", "Breaker test", 69);

            // An engineer may add and edit but not delete, and an admin still cannot delete an
            // outage event.
            Assert.Equal(HttpStatusCode.Unauthorized, Send("DELETE", "SystemEvent/Delete", new { ID = id }, "engineer").StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Send("DELETE", "SystemEvent/Delete", new { ID = 1001, IsITOA = true }, "admin").StatusCode);
            Assert.Equal(HttpStatusCode.OK, Send("DELETE", "SystemEvent/Delete", new { ID = id }, "admin").StatusCode);

            // Only the outage rows remain after the manual event is removed.
            Assert.Equal("1001,1002,1003", IDs("StartTime", true));
        }

        [Fact]
        public void UpdateCause_CreatesThenUpdatesOutageCausesAndSetsManualCauses()
        {
            int id = AddEvent("2021-04-01", "10:00:00", "Breaker test", 69);

            // The first cause for an outage event creates a row in LSCVSCauseITOA. The second
            // updates that row, so the count is 1, not 2.
            Send("POST", "SystemEvent/UpdateCause", new { ID = 1001, IsITOA = true, LSCVSCause = "Weather" }, "engineer");
            Assert.Equal("Weather", (string)Event(1001, true)["LSCVSCause"]);
            Send("POST", "SystemEvent/UpdateCause", new { ID = 1001, IsITOA = true, LSCVSCause = "Lightning" }, "engineer");
            Assert.Equal("Lightning", (string)Event(1001, true)["LSCVSCause"]);
            Assert.Equal(1, Convert.ToInt32(Query("SELECT COUNT(*) FROM LSCVSCauseITOA").Rows[0][0]));

            Assert.Equal(HttpStatusCode.OK, Send("POST", "SystemEvent/UpdateCause", new { ID = id, LSCVSCause = "Switching" }, "engineer").StatusCode);
            Assert.Equal("Switching", (string)Event(id, false)["LSCVSCause"]);

            // No manual event 99 exists, and the API answers Unauthorized rather than OK.
            Assert.Equal(HttpStatusCode.Unauthorized, Send("POST", "SystemEvent/UpdateCause", new { ID = 99, LSCVSCause = "Switching" }, "engineer").StatusCode);
        }

        [Fact]
        public void UpdateNote_CreatesUpdatesAndDeletesOutageNotesAndStoresManualNotes()
        {
            int id = AddEvent("2021-04-01", "10:00:00", "Breaker test", 69);

            // Outage notes live in NoteITOA. Setting an empty note removes the row instead of
            // storing "".
            Send("POST", "SystemEvent/UpdateNote", new { ID = 1002, IsITOA = true, Note = "crew sent" }, "engineer");
            Assert.Equal("crew sent", (string)Event(1002, true)["Note"]);
            Send("POST", "SystemEvent/UpdateNote", new { ID = 1002, IsITOA = true, Note = "crew back" }, "engineer");
            Assert.Equal("crew back", (string)Event(1002, true)["Note"]);
            Send("POST", "SystemEvent/UpdateNote", new { ID = 1002, IsITOA = true, Note = "" }, "engineer");
            Assert.Equal(0, Convert.ToInt32(Query("SELECT COUNT(*) FROM NoteITOA").Rows[0][0]));

            Assert.Equal(HttpStatusCode.OK, Send("POST", "SystemEvent/UpdateNote", new { ID = id, Note = "checked" }, "engineer").StatusCode);
            Assert.Equal("checked", (string)Event(id, false)["Note"]);
        }

        #endregion

        #region [ Rules ]

        [Fact]
        public void Search_PairsDateAndTimeFilters()
        {
            // Dated today, so only this event can match a filter that has a time and no date.
            int today = AddEvent(DateTime.Today.ToString("yyyy-MM-dd"), "00:00:01", "Today", 69);

            // The date and time filters combine into one instant, 2021-05-20 14:30. 1002 at
            // exactly 14:30 passes, 1003 on a later day passes despite having no time, and raising
            // the time to 14:31 drops 1002.
            Assert.Equal("1002,1003," + today, IDs("StartTime", true, Filter("StartDate", ">=", "2021-05-20"), Filter("StartTime", ">=", "14:30")));
            Assert.Equal("1003," + today, IDs("StartTime", true, Filter("StartDate", ">=", "2021-05-20"), Filter("StartTime", ">=", "14:31")));

            // A time without a date is today's.
            Assert.Equal(today.ToString(), IDs("StartTime", true, Filter("StartTime", ">=", "00:00")));
        }

        [Fact]
        public void Search_CauseFilterLooksUpOutageIDs()
        {
            // The manual cause lives on the manual row and the outage cause in its own table, so
            // the filter has to handle both.
            int id = AddEvent("2021-04-01", "10:00:00", "Breaker test", 69, "Switching");
            Send("POST", "SystemEvent/UpdateCause", new { ID = 1001, IsITOA = true, LSCVSCause = "Lightning" }, "engineer");

            Assert.Equal("1001," + id, IDs("StartTime", true, Filter("LSCVSCause", "IN", "(Lightning,Switching)")));
            // Outage events without a stored cause (1002, 1003) still pass NOT IN.
            Assert.Equal(id + ",1002,1003", IDs("StartTime", true, Filter("LSCVSCause", "NOT IN", "(Lightning)")));
            Assert.Equal("", IDs("StartTime", true, Filter("LSCVSCause", "IN", "(Animal)")));
            // A cause no event has matches nothing with IN and everything with NOT IN.
            Assert.Equal("1001," + id + ",1002,1003", IDs("StartTime", true, Filter("LSCVSCause", "NOT IN", "(Animal)")));
        }

        [Fact]
        public void Search_KeepsManualEventsWhenTheOutageDatabaseFails()
        {
            int id = AddEvent("2021-04-01", "10:00:00", "Breaker test", 69);
            // Dropping this table makes the outage query fail while the manual table stays
            // readable.
            Execute("itoaDB", "DROP TABLE GENERIC_INTERRUPT");

            JToken result = Search("StartTime", true);
            // The search still returns the manual events, along with an error message in place of
            // the empty string.
            Assert.Equal("Unable to connect to ITOA Database", (string)result["Error"]);
            Assert.Equal(new[] { id }, result["SystemEvents"].Select(item => (int)item["ID"]));
        }

        #endregion
    }
}
