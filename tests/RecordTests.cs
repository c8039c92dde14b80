/*
 * Exercises the Records API end to end through ApiTest. Records are added with POST Records/Add as
 * the engineer user, then read back through Records/Search or with SQL on systemSettings, and
 * edited, reviewed or deleted through the other routes. Extra events are linked with direct
 * inserts, so ranking and deletes can be checked on summaries with several events. The last tests
 * call SortSummaryEvents directly and check which users may write.
 */
using System;
using System.Data;
using System.Linq;
using System.Net;
using LSCVS.Model;
using LSCVSReport.Controllers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LSCVSReport.Tests
{
    public class RecordTests : ApiTest
    {
        #region [ Helpers ]

        /// <summary>
        /// Returns the new summary's ID, which Search also reports as the record's ID. MAX(ID)
        /// works because tables start empty and tests run one at a time.
        /// </summary>
        private int AddRecord(int customerID, string meter, string startDate, string startTime, double magnitude, double duration)
        {
            Assert.Equal(HttpStatusCode.OK, Send("POST", "Records/Add", new { CustomerID = customerID, Meter = meter, StartDate = startDate, StartTime = startTime, Magnitude = magnitude, Duration = duration }, "engineer").StatusCode);
            return Convert.ToInt32(Query("SELECT MAX(ID) FROM LSCVSSummary").Rows[0][0]);
        }

        private JArray Search(string orderBy, bool ascending, params object[] searches)
        {
            // Sent without credentials, and Read demands 200, so searching needs no role here.
            return (JArray)Read(Send("POST", "Records/Search", new { Searches = searches, OrderBy = orderBy, Ascending = ascending }));
        }

        private static int[] IDs(JArray records)
        {
            // Keeps the reply's order, so comparisons check sorting as well as membership.
            return records.Select(record => (int)record["ID"]).ToArray();
        }

        private static void AddLinkedEvent(int summaryID, string meter, double magnitude, double duration)
        {
            // Inserted first so that MAX(ID) in the next statement is this event's ID.
            Execute("systemSettings", "INSERT INTO LSCVSEvent (Meter, EventStart, Magnitude, Duration) VALUES ({0}, '2021-03-04 08:00:07', {1}, {2})", meter, magnitude, duration);
            // Severity 9 and IsMostSevere 0 leave the link unranked. The summary keeps its earlier
            // most severe event until the links are ranked again.
            Execute("systemSettings", "INSERT INTO LSCVSSummaryEvent (LSCVSSummaryID, LSCVSEventID, Severity, IsMostSevere) SELECT {0}, MAX(ID), 9, 0 FROM LSCVSEvent", summaryID);
        }

        #endregion

        #region [ Jobs ]

        [Fact]
        public void Search_FiltersOnTextNumbersAndFlagsAndSorts()
        {
            // Customer 1 is Riverside Steel and customer 2 is Northgate Paper Mill in the shipped
            // data.
            int steel = AddRecord(1, "RS-01", "2021-03-04", "08:00:05", 0.62, 0.15);
            int paper = AddRecord(2, "NG-07", "2021-05-20", "14:30:02", 0.80, 0.05);
            Send("POST", "Records/Update/SARFI", new { ID = paper, SARFI80 = true }, "engineer");

            // '*' is the wildcard, so "*steel*" matches Riverside Steel.
            Assert.Equal(new[] { steel }, IDs(Search("Magnitude", true, Filter("Customer", "LIKE", "*steel*"))));
            Assert.Equal(new[] { paper }, IDs(Search("Magnitude", true, Filter("Meter", "NOT LIKE", "RS*"))));
            // Keeps steel's 0.15 and drops paper's 0.05.
            Assert.Equal(new[] { steel }, IDs(Search("Magnitude", true, Filter("Duration", ">", "0.1"))));
            Assert.Equal(new[] { paper }, IDs(Search("Magnitude", true, Filter("SARFI80", "=", "1"))));
            // NG-07 sorts before RS-01. Descending StartTime puts May's 14:30:02 ahead of March's
            // 08:00:05.
            Assert.Equal(new[] { paper, steel }, IDs(Search("Meter", true)));
            Assert.Equal(new[] { paper, steel }, IDs(Search("StartTime", false)));
        }

        [Fact]
        public void Search_PairsDateAndTimeFilters()
        {
            int march = AddRecord(1, "RS-01", "2021-03-04", "08:00:05", 0.62, 0.15);
            int may = AddRecord(2, "NG-07", "2021-05-20", "14:30:02", 0.80, 0.05);
            // Sorting on StartTime orders by the whole start, since the expected lists put today's
            // 00:00:01 after May's 14:30:02.
            int today = AddRecord(2, "NG-08", DateTime.Today.ToString("yyyy-MM-dd"), "00:00:01", 0.80, 0.05);

            // A date and a time with the same operator make one bound; a date alone starts at midnight.
            Assert.Equal(new[] { march, may, today }, IDs(Search("StartTime", true, Filter("EventStart", ">=", "2021-03-04"))));
            // Together these mean on or after 2021-03-04 08:00:06, which drops march at 08:00:05
            // by one second.
            Assert.Equal(new[] { may, today }, IDs(Search("StartTime", true, Filter("EventStart", ">=", "2021-03-04"), Filter("StartTime", ">=", "08:00:06"))));

            // A time without a date is today's.
            Assert.Equal(new[] { today }, IDs(Search("StartTime", true, Filter("StartTime", ">=", "00:00"))));
        }

        [Fact]
        public void Search_ReturnsAtMost25Records()
        {
            // 26 records, one more than the cap.
            for (int i = 0; i < 26; i++)
                AddRecord(1, "RS-" + i, "2021-03-04", "08:00:00", 0.5, 0.1);

            Assert.Equal(25, Search("Meter", true).Count);
        }

        [Fact]
        public void Search_UnknownOperatorFails()
        {
            // No user is given, and searching needs none, so the 500 comes from the operator.
            Assert.Equal(HttpStatusCode.InternalServerError, Send("POST", "Records/Search", new { Searches = new[] { Filter("Magnitude", "; DROP", "1") }, OrderBy = "Meter" }).StatusCode);
        }

        [Fact]
        public void Add_WritesEventSummaryWindowAndMostSevereLink()
        {
            int id = AddRecord(1, "RS-01", "2021-03-04", "08:00:05", 0.62, 0.15);

            JToken record = Search("Meter", true).Single();
            Assert.Equal(id, (int)record["ID"]);
            Assert.Equal("Riverside Steel", (string)record["Customer"]);
            // PreEvent is the start less 4 hours (08:00:05 gives 04:00:05), and PostEvent is the
            // start plus 2 hours (10:00:05).
            Assert.Equal(new DateTime(2021, 3, 4, 4, 0, 5), (DateTime)record["PreEvent"]);
            Assert.Equal(new DateTime(2021, 3, 4, 10, 0, 5), (DateTime)record["PostEvent"]);
            // The only link is ranked 0 and marked most severe.
            Assert.Equal(0, (int)Query("SELECT Severity FROM LSCVSSummaryEvent WHERE LSCVSSummaryID = {0} AND IsMostSevere = 1", id).Rows[0][0]);

            // A record from openXDA is refused.
            Assert.Equal(HttpStatusCode.InternalServerError, Send("POST", "Records/Add", new { OpenXDAID = 9, CustomerID = 1, StartDate = "2021-03-04", StartTime = "08:00:05" }, "engineer").StatusCode);
            // Still one record, so the refused add wrote no summary.
            Assert.Single(Search("Meter", true));
        }

        [Fact]
        public void Update_EditsTheMostSevereEventAndRanksAgain()
        {
            int id = AddRecord(1, "RS-01", "2021-03-04", "08:00:05", 0.62, 0.15);
            // RS-02's 0.5 is deeper than 0.62, but its link is unranked, so RS-01 is still the
            // most severe event when the update arrives.
            AddLinkedEvent(id, "RS-02", 0.5, 0.1);

            // Writes Magnitude 0.7 to RS-01's event and CustomerID 2 to the summary, then ranks
            // again. Because 0.5 < 0.7, RS-02 comes first.
            Assert.Equal(HttpStatusCode.OK, Send("PATCH", "Records/Update", new { ID = id, CustomerID = 2, Meter = "RS-01", StartDate = "2021-03-04", StartTime = "08:00:05", Magnitude = 0.7, Duration = 0.15 }, "engineer").StatusCode);

            // The deeper sag of RS-02 is now the record's event.
            JToken record = Search("Meter", true).Single();
            Assert.Equal("RS-02", (string)record["Meter"]);
            Assert.Equal("Northgate Paper Mill", (string)record["Customer"]);
            // The edit went to RS-01's event row, not RS-02's.
            Assert.Equal(0.7, Query("SELECT Magnitude FROM LSCVSEvent WHERE Meter = 'RS-01'").Rows[0][0]);

            // An unknown summary ID fails with 500.
            Assert.Equal(HttpStatusCode.InternalServerError, Send("PATCH", "Records/Update", new { ID = 99, StartDate = "2021-03-04", StartTime = "08:00:05" }, "engineer").StatusCode);
        }

        [Fact]
        public void Delete_RemovesSummaryAndTheEventsNoSummaryLinks()
        {
            int first = AddRecord(1, "RS-01", "2021-03-04", "08:00:05", 0.62, 0.15);
            int second = AddRecord(2, "NG-07", "2021-05-20", "14:30:02", 0.80, 0.05);
            // The first summary now links RS-01 and RS-02.
            AddLinkedEvent(first, "RS-02", 0.9, 0.1);
            // The first record's event is shared with the second summary.
            Execute("systemSettings", "INSERT INTO LSCVSSummaryEvent (LSCVSSummaryID, LSCVSEventID, Severity, IsMostSevere) SELECT {0}, LSCVSEventID, 1, 0 FROM LSCVSSummaryEvent WHERE LSCVSSummaryID = {1} AND IsMostSevere = 1", second, first);

            Assert.Equal(HttpStatusCode.OK, Send("DELETE", "Records/Delete", new { ID = first }, "admin").StatusCode);

            Assert.Equal(new[] { second }, IDs(Search("Meter", true)));
            // RS-02, linked only to the deleted summary, is gone. RS-01 stays because the second
            // summary links it, and NG-07 is untouched.
            Assert.Equal(new[] { "NG-07", "RS-01" }, Query("SELECT Meter FROM LSCVSEvent ORDER BY Meter").Rows.Cast<DataRow>().Select(row => (string)row[0]));
        }

        [Fact]
        public void UpdateReviewed_SetsReviewedAlone()
        {
            int id = AddRecord(1, "RS-01", "2021-03-04", "08:00:05", 0.62, 0.15);
            // Set first, to show that the Reviewed route leaves other flags as they are.
            Send("POST", "Records/Update/SelfCaused", new { ID = id, SelfCaused = true }, "engineer");

            Assert.Equal(HttpStatusCode.OK, Send("POST", "Records/Update/Reviewed", new { ID = id, Reviewed = true }, "engineer").StatusCode);

            JToken record = Search("Meter", true).Single();
            Assert.True((bool)record["Reviewed"]);
            Assert.True((bool)record["SelfCaused"]);
        }

        [Theory]
        [InlineData("SelfCaused", "SelfCaused")]
        [InlineData("Error", "ErroneouslyTriggered")]
        [InlineData("SARFI", "SARFI80")]
        [InlineData("InstImpact", "InstantenousImpact")]
        [InlineData("Impact", "Impact")]
        [InlineData("ParentEvent", "ParentEventITOA")]
        public void ReviewField_SetsFieldAndClearsReviewed(string route, string field)
        {
            int id = AddRecord(1, "RS-01", "2021-03-04", "08:00:05", 0.62, 0.15);
            // Set first, so the assert shows each route clears it.
            Send("POST", "Records/Update/Reviewed", new { ID = id, Reviewed = true }, "engineer");

            // One body carries every field these routes may read, ParentEventID and the impact
            // window among them, so it fits each route.
            JObject body = new JObject { ["ID"] = id, [field] = true, ["ParentEventID"] = 1001, ["PreEvent"] = "2021-03-04T07:00:00", ["PostEvent"] = "2021-03-04T09:00:00" };
            Assert.Equal(HttpStatusCode.OK, Send("POST", "Records/Update/" + route, body, "engineer").StatusCode);

            JToken record = Search("Meter", true).Single();
            Assert.True((bool)record[field]);
            Assert.False((bool)record["Reviewed"]);
        }

        [Fact]
        public void ReviewFields_ImpactWindowNegativeParentAndUnknownID()
        {
            int id = AddRecord(1, "RS-01", "2021-03-04", "08:00:05", 0.62, 0.15);

            // Stores this window in place of the one set at add, which was the start less 4 hours
            // to the start plus 2 hours.
            Send("POST", "Records/Update/Impact", new { ID = id, Impact = true, PreEvent = "2021-03-04T07:00:00", PostEvent = "2021-03-04T09:00:00" }, "engineer");
            Send("POST", "Records/Update/ParentEvent", new { ID = id, ParentEventID = -1, ParentEventITOA = true }, "engineer");

            JToken record = Search("Meter", true).Single();
            Assert.Equal(new DateTime(2021, 3, 4, 7, 0, 0), (DateTime)record["PreEvent"]);
            Assert.Equal(new DateTime(2021, 3, 4, 9, 0, 0), (DateTime)record["PostEvent"]);
            // A ParentEventID of -1 is stored as sent.
            Assert.Equal(-1, (int)record["ParentEventID"]);
            // ParentEventITOA comes back false with -1, though true was sent.
            Assert.False((bool)record["ParentEventITOA"]);

            // Unknown ID 99 fails with 500 on the review routes too.
            Assert.Equal(HttpStatusCode.InternalServerError, Send("POST", "Records/Update/SelfCaused", new { ID = 99, SelfCaused = true }, "engineer").StatusCode);
        }

        [Theory]
        [InlineData("Current")]
        [InlineData("Voltage")]
        public void Waveforms_AreOpenXDAsData(string type)
        {
            // Event 5's channels of the route's type, asked for without credentials.
            JArray channels = (JArray)Read(Send("GET", $"Records/Waveforms/{type}/5"));

            Assert.Equal(2, channels.Count);
            Assert.All(channels, channel => Assert.Equal(type, (string)channel["MeasurementType"]));
        }

        [Fact]
        public void SEBrowser_LinkIsBuiltOnTheSetting()
        {
            // The segment 2021_03_04_08_00_05 becomes date 2021/03/04 and time 08:00:05,
            // URL-encoded as %2F and %3A, after the setting's SEBrowser URL. The window is 10 with
            // units 1, and eventID is 5.
            Assert.Equal("http://127.0.0.1:8989/SEBrowser/eventsearch?date=2021%2F03%2F04&time=08%3A00%3A05&windowSize=10&timeWindowUnits=1&eventID=5", (string)Read(Send("GET", "Records/SEBrowser/2021_03_04_08_00_05/5")));
            // A segment without time parts fails with 500.
            Assert.Equal(HttpStatusCode.InternalServerError, Send("GET", "Records/SEBrowser/2021_03_04/5").StatusCode);
        }

        [Fact]
        public void OpenSEE_LinkIsBuiltOnTheSetting()
        {
            Assert.StartsWith("http://127.0.0.1:8989/OpenSEE/?Navigation=system&", (string)Read(Send("GET", "Records/OpenSEE/5")));
        }

        [Fact]
        public void PowerUse_SumsTheAccountsHourlyKW()
        {
            // AvgData holds [Unix ms, kW] pairs built from customer 1's account data.
            double[][] data = Read(Send("POST", "Records/pqData/GetData", new { CustomerID = 1, EventStart = "2021-03-04T08:00:05" }))["AvgData"].ToObject<double[][]>();

            // 250 kWh-thousandths in 900 s is 1 kW; the first row is stamped in New York time, UTC-5.
            Assert.Equal(new[] { 2.0, 3.0, 0.5 }, data.Select(row => row[1]));
            // The expected first stamp is 07:45 on 4 March 2021 in the test machine's local zone,
            // as Unix ms, less 5 × 3,600,000 = 18,000,000 ms.
            Assert.Equal(new DateTimeOffset(new DateTime(2021, 3, 4, 7, 45, 0)).ToUnixTimeMilliseconds() - 5 * 3600000, data[0][0]);
            // 900,000 ms, so rows are 15 minutes apart.
            Assert.Equal(900000, data[1][0] - data[0][0]);

            // Customer 2 has no meter-data keys. Read checks for a 200, so this comes back as a
            // normal reply carrying Error, not as a failed request.
            JToken none = Read(Send("POST", "Records/pqData/GetData", new { CustomerID = 2, EventStart = "2021-03-04T08:00:05" }));
            Assert.StartsWith("No MDM keys", (string)none["Error"]);
            Assert.False((bool)none["GeneralError"]);
        }

        #endregion

        #region [ Rules ]

        [Fact]
        public void SortSummaryEvents_RanksLowestMagnitudeThenLongestDuration()
        {
            // A is 0.6/0.1, B 0.4/0.1 and C 0.4/0.3. B and C tie on magnitude, and C's longer
            // duration puts it first, then B, then A.
            int id = AddRecord(1, "A", "2021-03-04", "08:00:00", 0.6, 0.1);
            AddLinkedEvent(id, "B", 0.4, 0.1);
            AddLinkedEvent(id, "C", 0.4, 0.3);

            // A null connection makes the method open systemSettings itself, and 3 is one updated
            // row per link. Only ID is set, since the method reads no other field of the summary.
            Assert.Equal(3, OpenXDAEventController.SortSummaryEvents("systemSettings", new LSCVSSummary() { ID = id }, null));

            DataTable links = Query("SELECT Meter, Severity, IsMostSevere FROM LSCVSSummaryEvent JOIN LSCVSEvent ON LSCVSEvent.ID = LSCVSEventID ORDER BY Severity");
            // Only rank 0 reads back with IsMostSevere True.
            Assert.Equal(new[] { "C 0 True", "B 1 False", "A 2 False" }, links.Rows.Cast<DataRow>().Select(row => $"{row[0]} {row[1]} {row[2]}"));
        }

        [Fact]
        public void Roles_WritesNeedEngineerAndDeleteNeedsAdministrator()
        {
            object record = new { CustomerID = 1, Meter = "RS-01", StartDate = "2021-03-04", StartTime = "08:00:05", Magnitude = 0.62, Duration = 0.15 };

            // Both an anonymous request and the viewer user get 401.
            Assert.Equal(HttpStatusCode.Unauthorized, Send("POST", "Records/Add", record).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Send("POST", "Records/Add", record, "viewer").StatusCode);
            // Admin may add as well as engineer.
            Assert.Equal(HttpStatusCode.OK, Send("POST", "Records/Add", record, "admin").StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Send("POST", "Records/Update/Reviewed", new { ID = 1, Reviewed = true }, "viewer").StatusCode);
            // Engineer can't delete; the delete test uses admin.
            Assert.Equal(HttpStatusCode.Unauthorized, Send("DELETE", "Records/Delete", new { ID = 1 }, "engineer").StatusCode);
            // Only admin's add went through, and the refused delete left it in place.
            Assert.Single(Search("Meter", true));
        }

        #endregion
    }
}
