/*
 * Serves an HTTP API over LSCVS event records: filtered search, manual create, update and delete
 * of records that did not come from openXDA, single-field flag updates on summaries, proxies for
 * openXDA waveform data and viewer URLs, and a usage profile read from a separate PQ database.
 * Each action runs the role check for its verb before doing any work, and wraps that work in a try
 * that turns exceptions into a 500 response. A record spans three tables: an LSCVSEvent, an
 * LSCVSSummary, and an LSCVSSummaryEvent row linking the two, so inserts, updates and deletes
 * touch them in a fixed order. Search input passes through createFilters, which builds SQL text
 * from whitelisted operators, parsed numbers and quote-escaped strings before QueryRecords runs
 * it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Configuration;
using System.Web.Http;
using GSF.Data;
using GSF.Data.Model;
using GSF.Web.Security;
using LSCVS.Model;
using Newtonsoft.Json.Linq;
using SystemCenter.Model;

using openXDA.APIAuthentication;
using System.Data;

namespace LSCVSReport.Controllers
{
    [RoutePrefix("api/LSCVS/Records")]
    public class LSCVSRecordController : ApiController
    {
        #region [ JSON Data Models ]
        /// <summary>
        /// Body of the Search endpoint: the filter list plus the column to sort by and its
        /// direction.
        /// </summary>
        public class PostData
        {
            public IEnumerable<Search> Searches { get; set; }
            public string OrderBy { get; set; }
            public bool Ascending { get; set; }
        }
        /// <summary>
        /// One filter row from the client. FieldName alone decides how createFilters turns it into
        /// SQL, and Operator must pass SafeOperator or the whole search fails.
        /// </summary>
        public class Search
        {
            public string FieldName { get; set; }
            public string SearchText { get; set; }
            public string Operator { get; set; }
            public string Type { get; set; }
            public bool isPivotColumn { get; set; }
        }
        /// <summary>
        /// Result of the PQ usage query. Errors are reported in the payload instead of as an HTTP
        /// error, so the caller must read Error before using AvgData.
        /// </summary>
        public class PowerQualityData
        {
            /// <summary>
            /// One row per reading slot: column 0 is a Unix millisecond timestamp, column 1 the
            /// usage summed over all accounts of the customer for that slot.
            /// </summary>
            public double[,] AvgData { get; set; }

            public string Error { get; set; }

            /// <summary>
            /// True when the query could not run at all (no database connection, or an unknown time
            /// zone); false when it ran but found no accounts or no rows.
            /// </summary>
            public bool GeneralError { get; set; }
        }
        #endregion [ JSON Data Models ]

        #region [ Properties ]

        protected string PrimaryKeyField { get; set; } = "ID";
        protected string DefaultSort { get; } = "StartDate";
        /// <summary>
        /// An empty role string makes the matching auth check pass for every caller without
        /// consulting the user's roles.
        /// </summary>
        protected string GetRoles { get; } = "";
        protected string PostRoles { get; } = "Administrator, Engineer";
        protected string PatchRoles { get; } = "Administrator, Engineer";
        protected string DeleteRoles { get; } = "Administrator";
        /// <summary>
        /// Name of the connection settings used by every database action except the PQ usage query,
        /// which opens "pqData" instead.
        /// </summary>
        protected string Connection { get; } = "systemSettings";
        /// <summary>
        /// Opens a new connection and queries the settings table on each read. If no SEBrowser Url
        /// setting exists, it falls back to a local default address.
        /// </summary>
        public static string SEBrowserURL
        {
            get
            {
                using(AdoDataConnection connection = new AdoDataConnection("systemSettings"))
                {
                    return new TableOperations<openXDA.Model.Setting>(connection).QueryRecordWhere("Name = 'Url' AND Scope='SEBrowser'")?.Value ?? "localhost:8989/";
                }
            }
        }
        public static string OpenSEEURL
        {
            get
            {
                using (AdoDataConnection connection = new AdoDataConnection("systemSettings"))
                {
                    return new TableOperations<openXDA.Model.Setting>(connection).QueryRecordWhere("Name = 'Url' AND Scope='OpenSEE'")?.Value ?? "localhost:8989/";
                }
            }
        }

        /// <summary>
        /// Comparison operators accepted in search filters, matched case-insensitively after
        /// trimming. Any other operator text makes SafeOperator throw, so operators are never
        /// copied into SQL unchecked.
        /// </summary>
        private static readonly HashSet<string> s_allowedOperators = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "=", "<>", "!=", "<", ">", "<=", ">=", "LIKE", "NOT LIKE" };

        #endregion [ Properties ]

        #region [ HTTP GET ]
        /// <summary>
        /// Gets the records matching the search filters.
        /// </summary>
        /// <param name="postData">Search filters and sort order.</param>
        /// <returns>json containing the matching records</returns>
        [HttpPost, Route("Search")]
        public virtual IHttpActionResult GetSearchableList([FromBody]PostData postData)
        {
            // The role check sits outside the try, so only failures while querying become a 500
            // response.
            if(GetAuthCheck())
            {
                try
                {
                    // A filter with an unsupported operator throws ArgumentException inside
                    // QueryRecords and comes back here as a 500 response.
                    return Ok(QueryRecords(postData.OrderBy, postData.Ascending, postData.Searches));
                }
                catch (Exception ex)
                {
                    return InternalServerError(ex);
                }
            }
            return Unauthorized();
        }
        #endregion [ HTTP GET ]
        #region [ HTTP POST ]

        [HttpPost, Route("Add")]
        public virtual IHttpActionResult Post([FromBody] LSCVSRecord record)
        {
            try
            {
                if(PostAuthCheck())
                {
                    // Records with an openXDA ID are owned by openXDA, so only manual records (ID
                    // 0 or less) may be created here.
                    if (record.OpenXDAID > 0)
                        throw new Exception("Cannot add a new record via this endpoint that should be coming from OpenXDA.");

                    using (AdoDataConnection connection = new AdoDataConnection(Connection))
                    {
                        int result = 0;

                        // Joins the date and time strings with a space and parses them with the
                        // server's current culture; text it cannot parse throws FormatException,
                        // which becomes a 500 response.
                        record.EventStart = DateTime.Parse(string.Format("{0} {1}",record.StartDate, record.StartTime));

                        LSCVSEvent evt = record.GetEvent();
                        result += new TableOperations<LSCVSEvent>(connection).AddNewRecord(evt);
                        // @@IDENTITY is read on the same connection right after the insert, so it
                        // yields the new event's key. The link row built below needs both this key
                        // and the summary key read the same way.
                        evt.ID = connection.ExecuteScalar<int>("SELECT @@IDENTITY");

                        LSCVSSummary sum = record.GetSummary();
                        // The summary window runs from 4 hours before to 2 hours after the event;
                        // for example, an event at 14:00 gets PreEvent 10:00 and PostEvent 16:00.
                        sum.PreEvent = record.EventStart.AddHours(-4);
                        sum.PostEvent = record.EventStart.AddHours(2);
                        result += new TableOperations<LSCVSSummary>(connection).AddNewRecord(sum);
                        sum.ID = connection.ExecuteScalar<int>("SELECT @@IDENTITY");

                        // A manually added record has exactly one event, so that event is marked
                        // most severe with severity 0.
                        LSCVSSummaryEvent sumEvt = new LSCVSSummaryEvent()
                        {
                            LSCVSSummaryID = sum.ID,
                            LSCVSEventID = evt.ID,
                            Severity = 0,
                            IsMostSevere = true,
                        };

                        result += new TableOperations<LSCVSSummaryEvent>(connection).AddNewRecord(sumEvt);

                        // Result is the sum of rows affected by the three inserts, so a full
                        // success returns 3.
                        return Ok(result);
                    }
                }
                return Unauthorized();
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        #endregion [ HTTP POST ]

        #region [ HTTP PATCH ]

        [HttpPatch, Route("Update")]
        public virtual IHttpActionResult Patch([FromBody] LSCVSRecord record)
        {
            try
            {
                if (PatchAuthCheck())
                {
                    if (record.OpenXDAID > 0)
                        throw new Exception("Cannot edit openXDA records.");

                    using (AdoDataConnection connection = new AdoDataConnection(Connection))
                    {
                        int result = 0;
                        record.EventStart = DateTime.Parse(string.Format("{0} {1}",record.StartDate, record.StartTime));
                        // record.ID is the summary key here. The most-severe link row supplies the
                        // event key that belongs to that summary.
                        LSCVSSummaryEvent sumEvt = new TableOperations<LSCVSSummaryEvent>(connection).QueryRecordWhere("LSCVSSummaryID = {0} and IsMostSevere = 1", record.ID);
                        if (sumEvt == null)
                            throw new Exception("Cannot find record to update with ID ");

                        LSCVSSummary sum = record.GetSummary();
                        // The keys come from the stored link row, so the update cannot be pointed
                        // at a different event than the one already linked.
                        sum.ID = sumEvt.LSCVSSummaryID;
                        sum.PreEvent = record.EventStart.AddHours(-4);
                        sum.PostEvent = record.EventStart.AddHours(2);
                        result += new TableOperations<LSCVSSummary>(connection).UpdateRecord(sum);
                        
                        LSCVSEvent evt = record.GetEvent();
                        evt.ID = sumEvt.LSCVSEventID;
                        result += new TableOperations<LSCVSEvent>(connection).UpdateRecord(evt);

                        // Runs after both updates so that it works on the saved summary; its
                        // returned count is added to the total.
                        result += OpenXDAEventController.SortSummaryEvents(Connection, sum, null);

                        return Ok(result);
                    }
                }
                return Unauthorized();
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        #endregion [ HTTP PATCH ]

        #region [ HTTP DELETE ]
        /// <summary>
        /// Removes a manual record in three steps: its link rows, then its summary, then every
        /// event that no summary link references any more.
        /// </summary>
        [HttpDelete, Route("Delete")]
        public virtual IHttpActionResult Delete(LSCVSRecord record)
        {
            try
            {
                if (DeleteAuthCheck())
                {
                    if (record.OpenXDAID > 0)
                        throw new Exception("Cannot delete openXDA records.");

                    using (AdoDataConnection connection = new AdoDataConnection(Connection))
                    {
                        // Link rows go first so that the event cleanup below can find the
                        // now-unreferenced events.
                        int count = connection.ExecuteNonQuery("Delete from LSCVSSummaryEvent where LSCVSSummaryID={0}", record.ID);

                        count += new TableOperations<LSCVSSummary>(connection).DeleteRecord(record.ID);

                        // Not scoped to this record: any LSCVSEvent anywhere in the table with no
                        // LSCVSSummaryEvent row is deleted too.
                        string evtDelSql = @"
                            Delete From LSCVSEvent
                            Where ID not in (
	                            Select LSCVSEventID
	                            From LSCVSSummaryEvent
                            )";
                        count += connection.ExecuteNonQuery(evtDelSql);

                        return Ok(count);
                    }
                }
                return Unauthorized();
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        #endregion [ HTTP DELETE ]

        /// <summary>
        /// This and the following Update endpoints load a summary by rec.ID and change one field.
        /// An ID with no summary row leaves summary null, so the assignment throws and the client
        /// gets a 500 response.
        /// </summary>
        [HttpPost, Route("Update/SelfCaused")]
        public virtual IHttpActionResult UpdateSelfCaused([FromBody] JObject record)
        {
            try
            {
                if (PatchAuthCheck())
                {
                    using (AdoDataConnection connection = new AdoDataConnection(Connection))
                    {
                        LSCVSRecord rec = record.ToObject<LSCVSRecord>();
                        TableOperations<LSCVSSummary> tblSummary = new TableOperations<LSCVSSummary>(connection);
                        LSCVSSummary summary = tblSummary.QueryRecordWhere("ID = {0}", rec.ID);
                        summary.SelfCaused = rec.SelfCaused;
                        // Changing the flag clears Reviewed, so the record has to be reviewed
                        // again after the edit.
                        summary.Reviewed = false;
                        tblSummary.UpdateRecord(summary);
                        // Returns 1 without checking UpdateRecord's result.
                        return Ok(1);
                    }
                }
                return Unauthorized();
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }


        /// <summary>
        /// The only single-field update that leaves Reviewed as the client sent it instead of
        /// clearing it.
        /// </summary>
        [HttpPost, Route("Update/Reviewed")]
        public virtual IHttpActionResult UpdateReviewed([FromBody] JObject record)
        {
            try
            {
                if (PatchAuthCheck())
                {
                    using (AdoDataConnection connection = new AdoDataConnection(Connection))
                    {
                        LSCVSRecord rec = record.ToObject<LSCVSRecord>();
                        TableOperations<LSCVSSummary> tblSummary = new TableOperations<LSCVSSummary>(connection);
                        LSCVSSummary summary = tblSummary.QueryRecordWhere("ID = {0}", rec.ID);
                        summary.Reviewed = rec.Reviewed;
                        tblSummary.UpdateRecord(summary);
                        return Ok(1);
                    }
                }
                return Unauthorized();
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        [HttpPost, Route("Update/Error")]
        public virtual IHttpActionResult UpdateErroneouslyTriggered([FromBody] JObject record)
        {
            try
            {
                if (PatchAuthCheck())
                {
                    using (AdoDataConnection connection = new AdoDataConnection(Connection))
                    {
                        LSCVSRecord rec = record.ToObject<LSCVSRecord>();
                        TableOperations<LSCVSSummary> tblSummary = new TableOperations<LSCVSSummary>(connection);
                        LSCVSSummary summary = tblSummary.QueryRecordWhere("ID = {0}", rec.ID);
                        summary.ErroneouslyTriggered = rec.ErroneouslyTriggered;
                        summary.Reviewed = false;
                        tblSummary.UpdateRecord(summary);
                        return Ok(1);
                    }
                }
                return Unauthorized();
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        [HttpPost, Route("Update/SARFI")]
        public virtual IHttpActionResult UpdateSARFI([FromBody] JObject record)
        {
            try
            {
                if (PatchAuthCheck())
                {
                    using (AdoDataConnection connection = new AdoDataConnection(Connection))
                    {
                        LSCVSRecord rec = record.ToObject<LSCVSRecord>();
                        TableOperations<LSCVSSummary> tblSummary = new TableOperations<LSCVSSummary>(connection);
                        LSCVSSummary summary = tblSummary.QueryRecordWhere("ID = {0}", rec.ID);
                        summary.SARFI80 = rec.SARFI80;
                        summary.Reviewed = false;
                        tblSummary.UpdateRecord(summary);
                        return Ok(1);
                    }
                }
                return Unauthorized();
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }
        [HttpPost, Route("Update/InstImpact")]
        public virtual IHttpActionResult UpdateInstantenousImpact([FromBody] JObject record)
        {
            try
            {
                if (PatchAuthCheck())
                {
                    using (AdoDataConnection connection = new AdoDataConnection(Connection))
                    {
                        LSCVSRecord rec = record.ToObject<LSCVSRecord>();
                        TableOperations<LSCVSSummary> tblSummary = new TableOperations<LSCVSSummary>(connection);
                        LSCVSSummary summary = tblSummary.QueryRecordWhere("ID = {0}", rec.ID);
                        summary.InstantenousImpact = rec.InstantenousImpact;
                        summary.Reviewed = false;
                        tblSummary.UpdateRecord(summary);
                        return Ok(1);
                    }
                }
                return Unauthorized();
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        [HttpPost, Route("Update/Impact")]
        public virtual IHttpActionResult UpdateImpact([FromBody] JObject record)
        {
            try
            {
                if (PatchAuthCheck())
                {
                    using (AdoDataConnection connection = new AdoDataConnection(Connection))
                    {
                        LSCVSRecord rec = record.ToObject<LSCVSRecord>();
                        TableOperations<LSCVSSummary> tblSummary = new TableOperations<LSCVSSummary>(connection);
                        LSCVSSummary summary = tblSummary.QueryRecordWhere("ID = {0}", rec.ID);
                        summary.Impact = rec.Impact;
                        // The impact edit also replaces the summary's time window, so the client
                        // must send PreEvent and PostEvent along with Impact.
                        summary.PreEvent = rec.PreEvent;
                        summary.PostEvent = rec.PostEvent;
                        summary.Reviewed = false;
                        tblSummary.UpdateRecord(summary);
                        return Ok(1);
                    }
                }
                return Unauthorized();
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        [HttpPost, Route("Update/ParentEvent")]
        public virtual IHttpActionResult UpdateParentEvent([FromBody] JObject record)
        {
            try
            {
                if (PatchAuthCheck())
                {
                    using (AdoDataConnection connection = new AdoDataConnection(Connection))
                    {
                        LSCVSRecord rec = record.ToObject<LSCVSRecord>();
                        TableOperations<LSCVSSummary> tblSummary = new TableOperations<LSCVSSummary>(connection);
                        LSCVSSummary summary = tblSummary.QueryRecordWhere("ID = {0}", rec.ID);
                        summary.ParentEventID = rec.ParentEventID;
                        // A negative ParentEventID means no parent is set, so the ITOA flag is
                        // forced off whatever the client sent.
                        if (summary.ParentEventID < 0)
                            summary.ParentEventITOA = false;
                        else
                            summary.ParentEventITOA = rec.ParentEventITOA;
                        summary.Reviewed = false;
                        tblSummary.UpdateRecord(summary);
                        return Ok(1);
                    }
                }
                return Unauthorized();
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Passes the request on to openXDA's current-waveform endpoint; the path segment "I"
        /// selects current, while the voltage endpoint below sends "V".
        /// </summary>
        [HttpGet]
        [Route("Waveforms/Current/{openXDAID}")]
        public virtual IHttpActionResult GetCurrentWaveForms(int openXDAID)
        {
            try
            {
                if (GetAuthCheck())
                {
                    // .Result blocks this request thread until openXDA answers. An exception from
                    // the call reaches the catch wrapped in an AggregateException.
                    return Ok(XDAAPIHelper.GetAll<JObject>($"api/LSCVS/WaveformData/I/{openXDAID}").Result);
                }

                return Unauthorized();
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }
        [HttpGet]
        [Route("Waveforms/Voltage/{openXDAID}")]
        public virtual IHttpActionResult GetVoltageWaveForms(int openXDAID)
        {
            try
            {
                if (GetAuthCheck())
                    return Ok(XDAAPIHelper.GetAll<JObject>($"api/LSCVS/WaveformData/V/{openXDAID}").Result);

                return Unauthorized();
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Returns the event-search URL as text and does not redirect. The route value must hold
        /// six underscore-separated parts; fewer makes the indexing throw, which becomes a 500
        /// response.
        /// </summary>
        [HttpGet]
        [Route("SEBrowser/{dateTimeString}/{eventID}")]
        public virtual IHttpActionResult SEBrowserRedirect(string dateTimeString, int eventID)
        {
            try
            {
                if (GetAuthCheck())
                {
                    string[] strDateTime = dateTimeString.Split('_');

                    // %2F and %3A are URL-encoded '/' and ':'. For example, "a_b_c_12_30_45"
                    // becomes date=a%2Fb%2Fc&time=12%3A30%3A45.
                    string url = "eventsearch?date=" + strDateTime[0] + "%2F" + strDateTime[1] + "%2F" + strDateTime[2] + "&time=" + strDateTime[3] + "%3A" + strDateTime[4] + "%3A" + strDateTime[5];

                    return Ok(SEBrowserURL + url + "&windowSize=10&timeWindowUnits=1&eventID=" + eventID);
                }

                return Unauthorized();
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }
        /// <summary>
        /// Returns the event-viewer URL as text, with fixed display flags: voltage and current
        /// traces on, analog and digital traces off, mouse zoom on the x axis.
        /// </summary>
        [HttpGet]
        [Route("OpenSEE/{eventID}")]
        public virtual IHttpActionResult OpenSEERedirect(int eventID)
        {
            try
            {
                if (GetAuthCheck())
                {
                    return Ok(OpenSEEURL + "?Navigation=system&Tab=Info&displayAnalogs=false&displayCur=true&displayDigitals=false&displayTCE=false&displayVolt=true&eventID="+eventID+"&mouseMode=zoom&zoomMode=x");
                }

                return Unauthorized();
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// The JSON body only needs the fields QueryPQData reads: CustomerID and EventStart.
        /// </summary>
        [HttpPost, Route("pqData/GetData")]
        public virtual IHttpActionResult GetPQData([FromBody] JObject record)
        {
            if (GetAuthCheck())
            {

                try
                {

                    LSCVSRecord evt = record.ToObject<LSCVSRecord>();

                    // No-data, connection and time-zone problems come back inside the payload with
                    // status 200; only other exceptions reach the catch below.
                    PowerQualityData pqData = QueryPQData(evt);
                    return Ok(pqData);
                }
                catch (Exception ex)
                {
                    return InternalServerError(ex);

                }

            }
            return Unauthorized();
        }


        #region [ Helper Functions ]
        /// <summary>
        /// Builds the ORDER BY text and the WHERE clause from the client's request and returns at
        /// most 25 records.
        /// </summary>
        private IEnumerable<LSCVSRecord> QueryRecords(string sort, bool ascending, IEnumerable<Search> filters)
        {
            string sortField = sort;
            // StartTime is not sorted on directly; sorting by it sorts by StartDate.
            if (sortField == "StartTime")
                sortField = "StartDate";
            // Only a single word of letters, digits and underscores is accepted as a sort column,
            // because it is put into the SQL text as-is. Anything else, or no value, falls back to
            // StartDate.
            if (sortField == null || !Regex.IsMatch(sortField, @"^\w+$"))
                sortField = DefaultSort;

            string filterString = string.Join(" AND ", createFilters(filters));

            using (AdoDataConnection connection = new AdoDataConnection(Connection))
            {
                // ProcessDateTimeFilters always returns at least one filter, so filterString is
                // not empty here.
                if (filterString.Length > 0)
                    return new TableOperations<LSCVSRecord>(connection).QueryRecords(string.Format("{0} {1}", sortField, ascending ? "ASC" : "DESC"), new RecordRestriction(filterString), 25);
                else
                    return new TableOperations<LSCVSRecord>(connection).QueryRecords(string.Format("{0} {1}", sortField, ascending ? "ASC" : "DESC"), null, 25);
            }

        }
        /// <summary>
        /// Sorts each Search by FieldName into a handler and joins the results with AND in
        /// QueryRecords. Meter and Customer become quoted string matches; Magnitude, Duration,
        /// SelfCaused, Reviewed, SARFI80 and ErroneouslyTriggered become numeric comparisons via
        /// SafeNumber, so "1" matches a set bit while "true" becomes NULL; EventStart and StartTime
        /// are merged into date-time bounds. A Search with any other FieldName adds no filter.
        /// </summary>
        private List<string> createFilters(IEnumerable<Search> filters)
        {
            List<string> filterStrings = new List<string>();

            //Specialized Handling---------
            // Expected to be the same type as the Database, performed usually on string based columns.
            filterStrings.AddRange(filters.Where(item => item.FieldName == "Meter" || item.FieldName == "Customer").Select(item => ProcessStringQuery(item.SearchText, item.FieldName, item.Operator)));

            // Expected to match the JSON type of the column, usually used for double parsing
            filterStrings.AddRange(filters.Where(item => item.FieldName == "Magnitude" || item.FieldName == "Duration").Select(item => string.Format("[{0}] {1} {2}", item.FieldName, SafeOperator(item.Operator), SafeNumber(item.SearchText))));

            // Expected to match the 'bit' type in the database.
            filterStrings.AddRange(filters.Where(item => item.FieldName == "SelfCaused" || item.FieldName == "Reviewed" || item.FieldName == "SARFI80" || item.FieldName == "ErroneouslyTriggered").Select(item => string.Format("[{0}] {1} {2}", item.FieldName, SafeOperator(item.Operator), SafeNumber(item.SearchText))));
            //----------------------------

            //DateTime Handling-------------
            // Handling of the StartTime which is not allowed to be pure date. filters are added artifically based on which input fields are filled out.
            filterStrings.AddRange(ProcessDateTimeFilters(filters.Where(item => item.FieldName == "EventStart" || item.FieldName == "StartTime"), "EventStart"));

            //----------------------------

            return filterStrings;
        }
        /// <summary>
        /// Builds a quoted SQL comparison for a text column. For example, text ab'c* with LIKE
        /// gives [Meter] LIKE 'ab''c%' ESCAPE '$'.
        /// </summary>
        private string ProcessStringQuery(string SearchText, string FieldName, string Operator, bool escapeField = true)
        {
            string sqlValue;
            // Empty text becomes '%', which matches every value when the operator is LIKE.
            if (SearchText == string.Empty)
                sqlValue = "%";
            else
                sqlValue = SearchText.Replace("'", "''").Replace("*", "%");

            sqlValue = string.Format("'{0}'", sqlValue);

            // '$' becomes the escape character for LIKE patterns. The check below compares
            // case-sensitively and without trimming, so only the exact text "LIKE" gets this
            // clause.
            string escapeKeyword = "ESCAPE '$'";
            if (Operator != "LIKE")
                escapeKeyword = "";

            return string.Format("{0}{1}{2} {3} {4} {5}", escapeField ? "[": "", FieldName, escapeField ? "]" : "",  SafeOperator(Operator), sqlValue, escapeKeyword);

        }

        /// <summary>
        /// Combines a date filter with the time filter that has the same operator into one bound on
        /// FieldName. For example, EventStart "&gt;= D" and StartTime "&gt;= 08:30" give
        /// [EventStart] &gt;= 'D 08:30'.
        /// </summary>
        private List<string> ProcessDateTimeFilters(IEnumerable<Search> filters, string FieldName)
        {
            List<string> filterStrings = new List<string>();

            List<string> operators = new List<string>();
            foreach (Search search in filters.Where(item => item.FieldName == "EventStart"))
            {
                string date = search.SearchText;
                string time = "00:00";
                // A date filter with no matching time filter uses midnight. Only the first time
                // filter with that operator is used.
                Search searchTime = filters.Where(item => item.FieldName == "StartTime" && item.Operator == search.Operator).FirstOrDefault();
                if (searchTime != null)
                    time = searchTime.SearchText;
                // Remembers which operators were already paired, so the loop below does not apply
                // those time filters a second time.
                operators.Add(search.Operator);

                filterStrings.Add(string.Format("[{0}] {1} '{2} {3}'", FieldName, SafeOperator(search.Operator), EscapeSqlString(date), EscapeSqlString(time)));

            }

            // A time filter with no date filter for its operator is applied to today's date on the
            // server.
            foreach (Search search in filters.Where(item => item.FieldName == "StartTime" && !operators.Contains(item.Operator)))
            {
                string time = search.SearchText;
                string date = DateTime.Today.ToString("yyyy-MM-dd");
                filterStrings.Add(string.Format("[{0}] {1} '{2} {3}'", FieldName, SafeOperator(search.Operator), date, EscapeSqlString(time)));
            }

            // With no date or time filter at all, a fixed lower bound on FieldName is added, so
            // every search is limited by event start.
            if (filterStrings.Count() < 1)
                filterStrings.Add(string.Format("[{0}] > '1/1/2020 00:00'", FieldName));

            return filterStrings;
        }

        /// <summary>
        /// Trims the operator and throws ArgumentException unless it is on the whitelist. For
        /// example, " like " passes and returns "like".
        /// </summary>
        private static string SafeOperator(string op)
        {
            if (op == null || !s_allowedOperators.Contains(op.Trim()))
                throw new ArgumentException("Unsupported filter operator.");

            return op.Trim();
        }

        /// <summary>
        /// Parses with the invariant culture and writes the number back in round-trip form, so
        /// "1e3" becomes 1000. Text that does not parse becomes NULL, and a comparison with NULL
        /// matches no rows.
        /// </summary>
        private static string SafeNumber(string value)
        {
            double number;
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number.ToString("R", CultureInfo.InvariantCulture) : "NULL";
        }

        /// <summary>
        /// Doubles single quotes so the value stays inside its SQL string literal; null passes
        /// through as null.
        /// </summary>
        private static string EscapeSqlString(string value)
        {
            return value?.Replace("'", "''");
        }


        /// <summary>
        /// Sums, slot by slot, the interval usage of every account linked to the customer over a
        /// 12-hour window around the event. The result is a series of [timestamp, value] pairs.
        /// </summary>
        private PowerQualityData QueryPQData(LSCVSRecord record)
        {
            PowerQualityData pqData = new PowerQualityData();
            try
            {

                // The time zone is read from openXDA before the connections open; its value is
                // only needed after the accounts are found.
                Task<string> timezone = XDAAPIHelper.GetTimeZone(true);

                using (AdoDataConnection connection = new AdoDataConnection("pqData"))
                using (AdoDataConnection xdaConnection = new AdoDataConnection(Connection))
                {

                    // Accounts live in the main database and the usage rows in the PQ database, so
                    // two connections are open at once.
                    IEnumerable<LSCVSAccount> accounts = new TableOperations<LSCVSAccount>(xdaConnection).QueryRecordsWhere("CustomerID = {0}", record.CustomerID);

                    // Without accounts there is nothing to query, and this is reported as a normal
                    // outcome rather than a general error.
                    if (accounts.Count() == 0)
                    {
                        pqData.Error = "No MDM keys found associated with customer. See SystemCenter for configuration.";
                        pqData.GeneralError = false;

                        return pqData;
                    }

                    // The window runs from 6 hours before to 6 hours after the event start.
                    DateTime start = record.EventStart.AddHours(-6);
                    DateTime end = record.EventStart.AddHours(6);
                    double[,] avgData = null;

                    // An unknown zone ID throws TimeZoneNotFoundException, which the catch below
                    // reports with GeneralError set.
                    TimeZoneInfo MDMTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timezone.Result);

                    foreach (LSCVSAccount account in accounts)
                    {
                        

                        using (DataTable rows = connection.RetrieveData("EXEC dbo.[power_quality_query] {0}, {1}, {2}, {3}", account.AccountID, start, end, account.ChannelID))
                        {
                            
                            DataRowCollection pqDataRows = rows.Rows;
                            // An account with no rows in the window adds nothing and does not size
                            // the array.
                            if (pqDataRows.Count == 0)
                                continue;

                            // Only the first row's end_date sets the timestamp; later rows are
                            // spaced one interval apart from it.
                            DateTime t = DateTime.Parse(pqDataRows[0]["end_date"].ToString());
                            double offset = MDMTimeZone.GetUtcOffset(t).TotalMilliseconds;

                            // The DateTimeOffset constructor treats an unspecified-kind value as
                            // server local time when it converts to Unix milliseconds. The offset
                            // of the time zone read from openXDA at that moment is then added; for
                            // example, an offset of -5 hours adds -18,000,000 ms.
                            double time = new DateTimeOffset(t).ToUnixTimeMilliseconds() + offset;

                            // The array grows to the longest row count seen so far and keeps the
                            // earlier sums. An account with fewer rows only adds to the first
                            // slots.
                            if(avgData == null)
                                avgData = new double[pqDataRows.Count, 2];
                            else if (avgData.GetLength(0) < pqDataRows.Count)
                            {
                                double[,] temp = new double[pqDataRows.Count, 2];
                                for (int i = 0; i < avgData.GetLength(0); i++)
                                {
                                    for (int j = 0; j < 2; j++)
                                    {
                                        temp[i, j] = avgData[i, j];
                                    }
                                }
                                avgData = temp;
                            }

                            for (int i = 0; i < pqDataRows.Count; i++)
                            {
                                double interval = double.Parse(pqDataRows[i]["interval_length"].ToString());
                                double scale;
                                string type = pqDataRows[i]["unit_of_measure_id"].ToString();
                                if (type == "KWH_DEL")
                                    scale = 0.001;
                                
                                else
                                    throw new FormatException("Could not match unit type from power quality query to known unit type.");

                                // Zero marks an unused slot, so the first account to reach a slot
                                // sets its timestamp and later accounts only add usage.
                                if (avgData[i, 0] == 0)
                                    avgData[i, 0] = time;

                                // Turns each reading into an hourly rate: usage × 0.001 × 3600 ÷
                                // interval. For example, 250 over a 900 interval gives 250 × 0.001
                                // × 3600 / 900 = 1.0.
                                avgData[i, 1] += double.Parse(pqDataRows[i]["p_usage"].ToString()) * scale * 60 * 60 / interval;

                                // Adding interval × 1000 to a millisecond timestamp means
                                // interval_length is taken as seconds.
                                time += interval * 1000;

                            }
                        }

                    }

                    // Every account returned no rows, so there is nothing to send back.
                    if (avgData == null || avgData.Length == 0)
                    {
                        pqData.Error = "No data found associated with this event.";
                        pqData.GeneralError = false;

                        return pqData;
                    }

                    pqData.AvgData = avgData;
                }
            }
            catch (System.InvalidOperationException)
            {
                // Reported as a failure to connect to the PQ database, although any
                // InvalidOperationException raised in the try lands here.
                pqData.Error = "Unable to connect to PQData Database";
                pqData.GeneralError = true;
            }
            catch (TimeZoneNotFoundException e)
            {

                pqData.Error = String.Format($"XDA Timezone could not be resolved to C# Timezone: {e.Message}");
                pqData.GeneralError = true;
            }

            return pqData;

        }

        /// <summary>
        /// Each of these checks passes when its role string is empty and otherwise passes the whole
        /// string to User.IsInRole.
        /// </summary>
        protected bool GetAuthCheck()
        {
            return GetRoles == string.Empty || User.IsInRole(GetRoles);
        }
        protected bool PostAuthCheck()
        {
            return PostRoles == string.Empty || User.IsInRole(PostRoles);
        }
        protected bool PatchAuthCheck()
        {
            return PatchRoles == string.Empty || User.IsInRole(PatchRoles);
        }
        protected bool DeleteAuthCheck()
        {
            return DeleteRoles == string.Empty || User.IsInRole(DeleteRoles);
        }

        #endregion [ Helper Functions ]

    }
}
