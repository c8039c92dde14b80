/*
 * Serves a Web API for system events drawn from two stores: manual events kept in a local table,
 * and interruption records read from a separate ITOA database. A search turns the request's
 * filters into one WHERE clause per store and asks each store to return its rows ordered by the
 * chosen column. A merge step then interleaves the two ordered lists into one response. Writes
 * change only manual events. The one exception is causes and notes for ITOA events, which live in
 * two local side tables keyed by the ITOA ID and are read back row by row when ITOA events are
 * queried.
 */
using GSF.Data;
using GSF.Data.Model;
using LSCVSReport.Model;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http;

namespace LSCVSReport.Controllers
{
    /// <summary>
    /// Every route sits under this prefix, so a search is a POST to api/LSCVS/SystemEvent/Search.
    /// </summary>
    [RoutePrefix("api/LSCVS/SystemEvent")]
    public class SystemEventController : ApiController
    {
        #region [ Properties ]

        protected string PrimaryKeyField { get; set; } = "ID";

        protected string DefaultSort { get; } = "StartDate";

        /// <summary>
        /// An empty role string makes the matching check pass for any caller, so search is open to
        /// everyone while the write verbs are gated.
        /// </summary>
        protected string GetRoles { get; } = "";

        protected string PostRoles { get; } = "Administrator, Engineer";

        protected string PatchRoles { get; } = "Administrator, Engineer";

        protected string DeleteRoles { get; } = "Administrator";

        /// <summary>
        /// Setting name handed to AdoDataConnection for the manual-event, cause and note tables;
        /// the ITOA query opens its own connection under a separate name.
        /// </summary>
        protected string Connection { get; } = "systemSettings";

        /// <summary>
        /// Whitelist used by SanitizeOperator, because operators arrive as raw text and are pasted
        /// straight into SQL.
        /// </summary>
        private static readonly string[] AllowedOperators = { "=", "<>", "!=", "<", ">", "<=", ">=", "LIKE", "NOT LIKE", "IN", "NOT IN" };

        #endregion

        #region [ API Methods ]

        /// <summary>
        /// Gets a list of system events that meet the search filter criteria
        /// </summary>
        /// <returns></returns>        
        [HttpPost, Route("Search")]
        public virtual IHttpActionResult GetSearchableList([FromBody] PostData postData)
        {
            // The role check runs before the try block, so a rejected caller gets Unauthorized and
            // no query is issued.
            if (!GetAuthCheck())
                return Unauthorized();

            try
            {
                // Local records are fetched first and outside the inner try, so a failure here
                // becomes a 500 for the whole request.
                IEnumerable<SystemEvent> manualSystemEvents = QueryLocalRecords(postData.OrderBy, postData.Ascending, postData.Searches);

                IEnumerable<SystemEvent> iTOAEvents;
                string ErrorString;
                // A failure reaching the ITOA database is swallowed: the search still succeeds
                // with only manual events and reports the problem in the Error field.
                try
                {
                    iTOAEvents = QueryITOARecords(postData.OrderBy, postData.Ascending, postData.Searches);
                    ErrorString = "";
                }
                catch(Exception)
                {
                    iTOAEvents = Enumerable.Empty<SystemEvent>();
                    ErrorString = "Unable to connect to ITOA Database";
                }

                // Both lists are materialized with ToList so that Sort can index into them while
                // merging.
                SystemEventList systemEventList = new SystemEventList()
                {
                    SystemEvents = Sort(postData.OrderBy, postData.Ascending, manualSystemEvents.ToList(), iTOAEvents.ToList()),
                    Error = ErrorString
                };

                return Ok(systemEventList);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Creates a manual event from raw JSON and returns the affected-row count from
        /// AddNewRecord.
        /// </summary>
        [HttpPost, Route("Add")]
        public virtual IHttpActionResult Post([FromBody] JObject record)
        {
            try
            {
                if (!PostAuthCheck())
                    return Unauthorized();
                
                using (AdoDataConnection connection = new AdoDataConnection(Connection)){
                    SystemEvent sysEvent = record.ToObject<SystemEvent>();
                    // ITOA events cannot be created here, so a body flagged IsITOA is answered
                    // with Unauthorized rather than a validation error.
                    if (sysEvent.IsITOA)
                        return Unauthorized();
                    
                    ManualSystemEvent manualSysEvent = new ManualSystemEvent(sysEvent);
                    TableOperations<ManualSystemEvent> table = new TableOperations<ManualSystemEvent>(connection);
                    int ret = table.AddNewRecord(manualSysEvent);
                    return Ok(ret);
                }
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Replaces a manual event with the posted values; the ManualSystemEvent wrapper decides
        /// which columns reach the table.
        /// </summary>
        [HttpPatch, Route("Update")]
        public virtual IHttpActionResult Patch([FromBody] SystemEvent record)
        {
            try
            {
                if (!PatchAuthCheck())
                    return Unauthorized();

                // ITOA records are read-only through this endpoint; only their cause and note can
                // change, via UpdateCause and UpdateNote.
                if (record.IsITOA)
                    return Unauthorized();

                using (AdoDataConnection connection = new AdoDataConnection(Connection))
                {
                    ManualSystemEvent ManualSystemEvent = new ManualSystemEvent(record);
                    TableOperations<ManualSystemEvent> table = new TableOperations<ManualSystemEvent>(connection);
                    int ret = table.UpdateRecord(ManualSystemEvent);
                    return Ok(ret);
                }
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Deletes by the posted record's ID alone, after both the role check and the ITOA check
        /// pass.
        /// </summary>
        [HttpDelete, Route("Delete")]
        public virtual IHttpActionResult Delete(SystemEvent record)
        {
            try
            {
                if (!DeleteAuthCheck())
                    return Unauthorized();

                if (record.IsITOA)
                    return Unauthorized();

                using (AdoDataConnection connection = new AdoDataConnection(Connection))
                {
                    TableOperations<ManualSystemEvent> table = new TableOperations<ManualSystemEvent>(connection);
                    int ret = table.DeleteRecord(record.ID);
                    return Ok(ret);
                }
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Sets the cause on one event and returns 1 on success. ITOA events store the cause in the
        /// LSCVSCauseITOA side table, inserting a row the first time and updating it afterwards.
        /// Manual events store it on their own row.
        /// </summary>
        [HttpPost, Route("UpdateCause")]
        public virtual IHttpActionResult UpdateCause([FromBody] JObject record)
        {
            try
            {
                if (!PatchAuthCheck())
                    return Unauthorized();

                using (AdoDataConnection connection = new AdoDataConnection(Connection))
                {
                    TableOperations<LSCVSCauseITOA> LSCVSCauseITOATable = new TableOperations<LSCVSCauseITOA>(connection);

                    SystemEvent sysEvent = record.ToObject<SystemEvent>();
                    // The IsITOA flag from the client picks the table, so the same ID value can
                    // refer to different events in the two branches.
                    if (sysEvent.IsITOA) //if it is an itoa event
                    {
                        LSCVSCauseITOA LSCVSCauseITOARecord = LSCVSCauseITOATable.QueryRecordWhere("ID = {0}", sysEvent.ID);
                        if (LSCVSCauseITOARecord == null) //If there was no prior cause
                        {
                            LSCVSCauseITOARecord = new LSCVSCauseITOA //create database entry for an LSCVS Cause
                            {
                                ID = sysEvent.ID,
                                Cause = sysEvent.LSCVSCause
                            };
                            LSCVSCauseITOATable.AddNewRecord(LSCVSCauseITOARecord);
                        }
                        else //Else there was a prior cause
                        {
                            LSCVSCauseITOARecord.Cause = sysEvent.LSCVSCause; //update the cause
                            LSCVSCauseITOATable.UpdateRecordWhere(LSCVSCauseITOARecord, "ID={0}", LSCVSCauseITOARecord.ID);
                        }
                    }
                    else //if it is a manual event
                    {
                        TableOperations<ManualSystemEvent> ManualSystemEventTable = new TableOperations<ManualSystemEvent>(connection);
                        ManualSystemEvent ManualSystemEventRecord = ManualSystemEventTable.QueryRecordWhere("ID = {0}", sysEvent.ID);
                        // A manual ID with no row yields Unauthorized rather than NotFound, and
                        // nothing is written.
                        if (ManualSystemEventRecord == null)
                            return Unauthorized();
                        

                        ManualSystemEventRecord.Cause = sysEvent.LSCVSCause;
                        ManualSystemEventTable.UpdateRecord(ManualSystemEventRecord);
                    }
                    return Ok(1); //If we got here we are done
                }
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Sets, replaces or clears an event's note and returns 1. For ITOA events the NoteITOA
        /// side table holds the note. For manual events the note column on the event row holds it.
        /// </summary>
        [HttpPost, Route("UpdateNote")]
        public virtual IHttpActionResult UpdateNote([FromBody] JObject record)
        {
            try
            {
                if (!PatchAuthCheck())
                    return Unauthorized();

                using (AdoDataConnection connection = new AdoDataConnection(Connection))
                {
                    TableOperations<NoteITOA> NoteITOATable = new TableOperations<NoteITOA>(connection);

                    SystemEvent sysEvent = record.ToObject<SystemEvent>();
                    if (sysEvent.IsITOA) //if it is an itoa event
                    {
                        NoteITOA NoteITOARecord = NoteITOATable.QueryRecordWhere("ID = {0}", sysEvent.ID);
                        // The branches give four cases. No row and a non-empty note inserts a row.
                        // A row and a non-empty note updates it. A row and an empty note deletes
                        // it. No row and an empty note does nothing. A null Note throws here and
                        // comes back as a server error.
                        if (NoteITOARecord == null && sysEvent.Note.Length > 0) //if it currently has no note but there is a new note
                        {
                            NoteITOARecord = new NoteITOA //create database entry for a note
                            {
                                ID = sysEvent.ID,
                                Note = sysEvent.Note
                            };
                            NoteITOATable.AddNewRecord(NoteITOARecord); //add the record
                        }                       
                        else if(sysEvent.Note.Length > 0) //else we are updating a note
                        {
                            NoteITOARecord.Note = sysEvent.Note; //update the note
                            NoteITOATable.UpdateRecordWhere(NoteITOARecord, "ID={0}", NoteITOARecord.ID);
                        }
                        else if (NoteITOARecord != null) //we are deleting the note
                        {
                            NoteITOATable.DeleteRecord(NoteITOARecord);
                        }
                        
                    }
                    else //if it is a manual event
                    {
                        TableOperations<ManualSystemEvent> ManualSystemEventTable = new TableOperations<ManualSystemEvent>(connection);
                        ManualSystemEvent ManualSystemEventRecord = ManualSystemEventTable.QueryRecordWhere("ID = {0}", sysEvent.ID);
                        // As in UpdateCause, a missing manual row returns Unauthorized. An empty
                        // note is written as-is rather than deleted.
                        if (ManualSystemEventRecord == null)
                            return Unauthorized();


                        ManualSystemEventRecord.Note = sysEvent.Note;
                        ManualSystemEventTable.UpdateRecord(ManualSystemEventRecord);
                    }
                    return Ok(1); //If we got here we are done
                }
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Reads manual events filtered and ordered in SQL, then wraps each row as a SystemEvent so
        /// it can be merged with ITOA events.
        /// </summary>
        private IEnumerable<SystemEvent> QueryLocalRecords(string sort, bool ascending, IEnumerable<Search> filters)
        {
            string orderByExpression = "StartDate";

            // Maps request column names onto ManualSystemEvent columns. For example, "LSCVSCause"
            // becomes "Cause" and "StartTime" becomes "StartDate". Any other name keeps the
            // StartDate default.
            switch(sort)
            {
                case "StartTime":
                    orderByExpression = "StartDate";
                    break;
                case "LSCVSCause":
                    orderByExpression = "Cause";
                    break;
                case "Description":
                    orderByExpression = "Description";
                    break;
                case "Owner":
                    orderByExpression = "Owner";
                    break;
                case "Note":
                    orderByExpression = "Note";
                    break;
                case "Voltage":
                    orderByExpression = "Voltage";
                    break;

            }

            
            // Expressions are ANDed together. Because ProcessDateTimeFilters always adds at least
            // one clause, this string is never empty in practice; the else branch below covers the
            // general case.
            string whereClause = String.Join(" AND ", createLocalFilters(filters));

            using (AdoDataConnection connection = new AdoDataConnection(Connection))
            {
                TableOperations<ManualSystemEvent> table = new TableOperations<ManualSystemEvent>(connection);

                if (whereClause.Length > 0)
                {

                    return table.QueryRecords($"{orderByExpression} {(ascending ? "ASC" : "DESC")}", new RecordRestriction(whereClause))
                    .Select( item => {
                        
                        return new SystemEvent(item);
                        });
                }
                else
                {

                    return table.QueryRecords($"{orderByExpression} {(ascending ? "ASC" : "DESC")}")
                    .Select(item => {
                        return new SystemEvent(item);
                    });
                }
            }
        }

        /// <summary>
        /// Builds the local WHERE pieces, one per filter. Each field goes through the helper that
        /// matches its type, and each request field name is translated to a local column or a
        /// constant.
        /// </summary>
        private List<string> createLocalFilters(IEnumerable<Search> filters)
        {
            List<string> whereExpressions = new List<string>();
            // Local causes are matched directly against the Cause column as an IN list, unlike the
            // ITOA side, which must first look up IDs.
            whereExpressions.AddRange(filters.Where(item => item.FieldName == "LSCVSCause").Select(item => { return ProcessCauseQuery(item.SearchText, "Cause", item.Operator); }));
            whereExpressions.AddRange(filters.Where(item => item.FieldName == "Description" || item.FieldName == "Owner").Select(item => { return ProcessStringQuery(item.SearchText, item.FieldName, item.Operator); }));
            // Manual rows have no ITOA cause column, so the literal 'N/A' is compared against the
            // pattern. The clause is therefore either true or false for every local row, for
            // example 'N/A' LIKE 'N%' keeps all of them.
            whereExpressions.AddRange(filters.Where(item => item.FieldName == "ITOACause").Select(item => { return ProcessStringQuery(item.SearchText, "'N/A'", item.Operator, false); }));
            whereExpressions.AddRange(filters.Where(item => item.FieldName == "Voltage").Select(item => { return ProcessNumberQuery(item.SearchText, "Voltage", item.Operator); }));
            // Only StartDate and StartTime filters are passed on; they are combined into single
            // timestamp comparisons against the one StartDate column.
            whereExpressions.AddRange(ProcessDateTimeFilters(filters.Where(item => item.FieldName == "StartDate" || item.FieldName == "StartTime"), "StartDate"));
            return whereExpressions;
        }

        /// <summary>
        /// Reads up to 100 ITOA interruption groups, fills in the cause and note from the local
        /// side tables, and orders the result. Columns that exist only locally are ordered in
        /// memory.
        /// </summary>
        private IEnumerable<SystemEvent> QueryITOARecords(string sort, bool ascending, IEnumerable<Search> filters)
        {

            string orderByExpression = "SCHED_START_DATE";
            // Only columns present in the ITOA query can be ordered in SQL. Note, LSCVSCause and
            // Owner fall back to SCHED_START_DATE here and are handled after the rows are read.
            switch (sort)
            {
                case "StartTime":
                    orderByExpression = "SCHED_START_DATE";
                    break;
                case "Description":
                    orderByExpression = "STATION";
                    break;
                case "Voltage":
                    orderByExpression = "VOLTAGE_LEVEL";
                    break;
                case "ITOACause":
                    orderByExpression = "INITIATING_CAUSE_CODE";
                    break;

            }

            
            // Same AND joining as the local query; the date helper's default clause keeps this
            // from being empty.
            string whereClause = String.Join(" AND ", createITOAFilters(filters));

            List<SystemEvent> events = new List<SystemEvent>();
            // Two connections are held open together: the ITOA one for the main query, and the
            // local one for per-row cause and note lookups.
            using (AdoDataConnection ITOAConnection = new AdoDataConnection("itoaDB"))
            {
                using (AdoDataConnection connection = new AdoDataConnection(Connection))
                {

                    // The LEFT JOIN keeps interruptions that have no equipment rows, and MAX
                    // collapses several equipment voltages into one value per interruption. TOP
                    // 100 applies after ordering, so changing the sort changes which 100 rows come
                    // back.
                    string sql = $@"SELECT TOP 100
                    GENERIC_INTERRUPT.APP_ID AS APP_ID,
                    GENERIC_INTERRUPT.SCHED_START_DATE AS SCHED_START_DATE,
                    GENERIC_INTERRUPT.INITIATING_CAUSE_CODE AS INITIATING_CAUSE_CODE,
                    GENERIC_INTERRUPT.STATION AS STATION,
                    MAX(INTERRUPT_EQUIP.VOLTAGE) AS VOLTAGE_LEVEL
                FROM GENERIC_INTERRUPT LEFT JOIN INTERRUPT_EQUIP ON GENERIC_INTERRUPT.APP_ID = INTERRUPT_EQUIP.INTERRUPT_ID
                {(whereClause.Length > 0 ? $"WHERE {whereClause}" : "")}
                GROUP BY 
                    GENERIC_INTERRUPT.APP_ID,
                    GENERIC_INTERRUPT.SCHED_START_DATE,
                    GENERIC_INTERRUPT.INITIATING_CAUSE_CODE,
                    GENERIC_INTERRUPT.STATION
                ORDER BY {orderByExpression} {(ascending ? "ASC" : "DESC")}
                ";
                    DataTable data = ITOAConnection.RetrieveData(sql);
                    foreach (DataRow row in data.Rows)
                    {
                        SystemEvent item = new SystemEvent();
                        // APP_ID doubles as the SystemEvent ID, and it is the key used by the
                        // LSCVSCauseITOA and NoteITOA side tables.
                        item.ID = Int32.Parse(row["APP_ID"].ToString());
                        item.LSCVSCause = null;
                        item.Description = row["STATION"].ToString();
                        item.IsITOA = true;
                        item.ITOACause = row["INITIATING_CAUSE_CODE"].ToString();
                        // Every ITOA event gets the same fixed owner string, which the Owner
                        // filter in createITOAFilters compares against.
                        item.Owner = "CYREVO";
                        item.Note = "";

                        DateTime utcTime;
                        // The exact format is tried first. Any other text the driver yields falls
                        // back to a general DateTime.Parse under the current culture.
                        try { utcTime = DateTime.ParseExact(row["SCHED_START_DATE"].ToString(), "yyyy/MM/dd HH:mm:ss.fffffff", new CultureInfo("en-US")); }
                        catch { utcTime = DateTime.Parse(row["SCHED_START_DATE"].ToString()); }

                        item.StartDate = utcTime.ToString("yyyy-MM-dd");
                        item.StartTime = utcTime.ToString("HH:mm:ss.fff");


                        // An empty string means the LEFT JOIN found no equipment, so the voltage
                        // becomes 0. Otherwise only the text before the first comma is parsed, so
                        // "13,8" gives 13.
                        String voltageString = row["VOLTAGE_LEVEL"].ToString();
                        if (voltageString.Length == 0)
                            item.Voltage = 0;
                        else
                            item.Voltage = Double.Parse(voltageString.Split(',').FirstOrDefault());

                        // Two extra local queries run for each ITOA row, one for the cause and one
                        // for the note. Rows without a side record keep a null cause and an empty
                        // note.
                        LSCVSCauseITOA LSCVSCauseRecord = new TableOperations<LSCVSCauseITOA>(connection).QueryRecordWhere("ID = {0}", item.ID);
                        if (LSCVSCauseRecord != null)
                        {
                            item.LSCVSCause = LSCVSCauseRecord.Cause;
                        }

                        NoteITOA noteRecord = new TableOperations<NoteITOA>(connection).QueryRecordWhere("ID = {0}", item.ID);
                        if (noteRecord != null)
                        {
                            item.Note = noteRecord.Note;
                        }
                        events.Add(item);
                    }

                }
            }
            // Note and LSCVSCause come from the local tables, so those orders are applied here,
            // replacing the date order the SQL used.
            if (sort == "Note" && ascending)
            {
                events.Sort((a, b) => a.Note.CompareTo(b.Note));
            }
            if (sort == "LSCVSCause" && ascending)
            {
                events.Sort((a, b) => CompareLSCVSCause(a, b));
            }
            if (sort == "Note" && !ascending)
            {
                events.Sort((a, b) => b.Note.CompareTo(a.Note));
            }
            if (sort == "LSCVSCause" && !ascending)
            {
                events.Sort((a, b) => CompareLSCVSCause(b, a));
            }
            return events;
        }


        /// <summary>
        /// Events without a cause sort before events that have one, as SQL orders nulls. When the
        /// arguments are swapped for a descending sort, they sort last instead.
        /// </summary>
        private int CompareLSCVSCause(SystemEvent a, SystemEvent b)
        {
            if (a.LSCVSCause == null && b.LSCVSCause == null)
                return 0;
            if (a.LSCVSCause == null)
                return -1;
            if (b.LSCVSCause == null)
                return 1;
            return a.LSCVSCause.CompareTo(b.LSCVSCause);
        }

        /// <summary>
        /// Builds the ITOA WHERE pieces. Request field names are mapped to ITOA table columns,
        /// except Owner, which becomes a constant comparison.
        /// </summary>
        private List<string> createITOAFilters(IEnumerable<Search> filters)
        {
            List<string> whereExpressions = new List<string>();
            // The cause lives in a local table, so this helper turns the requested causes into a
            // list of matching ITOA IDs.
            whereExpressions.AddRange(filters.Where(item => item.FieldName == "LSCVSCause").Select(item => { return ProcessLSCVSCauseQuery(item.SearchText, item.Operator); }));
            // The embedded "].[" lets ProcessStringQuery's outer brackets produce
            // [GENERIC_INTERRUPT].[STATION].
            whereExpressions.AddRange(filters.Where(item => item.FieldName == "Description").Select(item => { return ProcessStringQuery(item.SearchText, "GENERIC_INTERRUPT].[STATION", item.Operator); }));
            whereExpressions.AddRange(filters.Where(item => item.FieldName == "ITOACause").Select(item => { return ProcessStringQuery(item.SearchText, "GENERIC_INTERRUPT].[INITIATING_CAUSE_CODE", item.Operator); }));
            // Every ITOA row has the same fixed owner, so the literal is compared unbracketed and
            // the clause keeps either all ITOA rows or none.
            whereExpressions.AddRange(filters.Where(item => item.FieldName == "Owner").Select(item => { return ProcessStringQuery(item.SearchText, "'CYREVO'", item.Operator, false); }));
            whereExpressions.AddRange(filters.Where(item => item.FieldName == "Voltage").Select(item => { return ProcessNumberQuery(item.SearchText, "INTERRUPT_EQUIP].[VOLTAGE", item.Operator); }));
            whereExpressions.AddRange(ProcessDateTimeFilters(filters.Where(item => item.FieldName == "StartDate" || item.FieldName == "StartTime"), "SCHED_START_DATE"));
            return whereExpressions;
        }

        /// <summary>
        /// Trims and upper-cases the operator, then returns it only if it is on the whitelist;
        /// anything else becomes "=". For example, " like " gives "LIKE" and "DROP" gives "=".
        /// </summary>
        private string SanitizeOperator(string Operator)
        {
            string op = (Operator ?? "").Trim().ToUpperInvariant();
            return AllowedOperators.Contains(op) ? op : "=";
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a SQL string literal, turning it's into
        /// it''s; null becomes empty.
        /// </summary>
        private string EscapeValue(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Turns a numeric filter into a comparison. Text that does not parse as an
        /// invariant-culture number yields "0 = 1", which matches no rows.
        /// </summary>
        private string ProcessNumberQuery(string SearchText, string FieldName, string Operator)
        {
            double value;
            if (!Double.TryParse(SearchText, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return "0 = 1";
            // The number is written back in invariant form, so "13.8" with ">" gives [Voltage] >
            // 13.8.
            return $"[{FieldName}] {SanitizeOperator(Operator)} {value.ToString(CultureInfo.InvariantCulture)}";
        }

        /// <summary>
        /// Builds a text comparison. Asterisks become SQL % wildcards, and the value is quoted and
        /// escaped. When escapeField is false, FieldName is emitted unbracketed so literals such as
        /// 'N/A' can be compared.
        /// </summary>
        private string ProcessStringQuery(string SearchText, string FieldName, string Operator, bool escapeField = true)
        {
            Operator = SanitizeOperator(Operator);
            // An empty search becomes a lone %, which with LIKE matches every non-null value. With
            // other operators it compares against a literal '%'.
            if (SearchText == String.Empty)
                SearchText = "%";
            else
                SearchText = SearchText.Replace("*", "%");
            SearchText = $"'{EscapeValue(SearchText)}'";

            // With LIKE, $ is declared as the escape character, so a search for "50$%" matches a
            // literal percent sign. For example, "Sub*" with LIKE gives [Description] LIKE 'Sub%'
            // ESCAPE '$'.
            string escapeString = "ESCAPE '$'";
            if (Operator != "LIKE") //only LIKE statements can have an escape string
                escapeString = "";

            return $"{(escapeField ? "[" : "")}{FieldName}{(escapeField ? "]" : "")} {Operator} {SearchText} {escapeString}";
        }

        /// <summary>
        /// Merges date and time filters into full timestamp comparisons on one column. A date
        /// filter takes the time from a time filter with the same operator, defaulting to 00:00. A
        /// time filter with no date partner is applied to today's date.
        /// </summary>
        private List<string> ProcessDateTimeFilters(IEnumerable<Search> filters, string FieldName)
        {
            List<string> whereExpressions = new List<string>();
            List<string> operators = new List<string>();
            foreach (Search dateFilter in filters.Where(item => item.FieldName == "StartDate"))
            {
                string searchText = dateFilter.SearchText;
                string searchTime = "00:00";

                // Pairing is by identical raw operator text. StartDate ">=" "2021-03-01" plus
                // StartTime ">=" "08:00" gives [StartDate] >= '2021-03-01 08:00'.
                Search timeFilter = filters.Where(item => item.FieldName == "StartTime" && item.Operator == dateFilter.Operator).FirstOrDefault();
                if(timeFilter != null)
                {
                    searchTime = timeFilter.SearchText;
                }

                // Raw operators are recorded so the second loop skips time filters already joined
                // to a date.
                operators.Add(dateFilter.Operator);
                whereExpressions.Add($"[{FieldName}] {SanitizeOperator(dateFilter.Operator)} '{EscapeValue(searchText)} {EscapeValue(searchTime)}'");
            }

            // Any time filter whose operator matched some date filter is skipped, even if another
            // time filter was the one actually used.
            foreach (Search timeFilter in filters.Where(item => item.FieldName == "StartTime" && !operators.Contains(item.Operator)))
            {
                string searchTime = timeFilter.SearchText;
                // Today's date comes from the server clock, so a lone time filter such as "<
                // 12:00" means before noon today.
                string searchDate = System.DateTime.Today.ToString("yyyy-MM-dd");
                whereExpressions.Add($"[{FieldName}] {SanitizeOperator(timeFilter.Operator)} '{searchDate} {EscapeValue(searchTime)}'");
            }

            // With no date or time filter, a lower bound on the date column is always added, so
            // every search is limited in time.
            if (whereExpressions.Count() < 1)
            {
                //If there is no search limit to the events from after 2020
                whereExpressions.Add($"[{FieldName}] > '1/1/2020 00:00'");
            }
            return whereExpressions;
        }

        /// <summary>
        /// Builds an IN-style list from comma-separated causes. Parentheses are stripped and each
        /// item is quoted, so "(A,B)" gives [Cause] IN ('A','B'). Spaces around commas are kept as
        /// part of each value.
        /// </summary>
        private string ProcessCauseQuery(string SearchText, string FieldName, string Operator)
        {
            List<string> causes = SearchText.Replace("(", "").Replace(")", "").Split(',').Select(t => $"'{EscapeValue(t)}'").ToList();
            SearchText = $"({string.Join(",", causes)})";
            return $"[{FieldName}] {SanitizeOperator(Operator)} {SearchText}";
        }

        /// <summary>
        /// Resolves cause names to ITOA IDs through the local LSCVSCauseITOA table, then filters
        /// ITOA rows by APP_ID.
        /// </summary>
        private string ProcessLSCVSCauseQuery(string SearchText, string Operator)
        {
            string[] causes = SearchText.Replace("(", "").Replace(")", "").Split(',');

            List<string> ids = new List<string>();
            using (AdoDataConnection connection = new AdoDataConnection(Connection))
            {
                causes = causes.Select(t => $"'{EscapeValue(t)}'").ToArray();            
                // The lookup always uses IN, whatever the request operator, so NOT IN is expressed
                // by negating the ID list afterwards rather than the causes. For example, IDs 5
                // and 9 with NOT IN give [APP_ID] NOT IN (5,9).
                DataTable table = connection.RetrieveData($"SELECT ID FROM LSCVSCauseITOA WHERE Cause IN ({string.Join(",", causes)})");
                foreach (DataRow row in table.Rows)
                {
                    ids.Add(row.Field<int>("ID").ToString());
                }
            }
            // No matching IDs would give an empty IN list, so a clause that matches nothing, or
            // for NOT IN everything, is returned instead.
            if(ids.Count() == 0)
            {
                return SanitizeOperator(Operator) == "NOT IN" ? "1 = 1" : "0 = 1";
            }
            SearchText = $"({string.Join(",", ids)})";
            return $"[APP_ID] {SanitizeOperator(Operator)} {SearchText}";
        }

        /// <summary>
        /// Response body for Search: the merged events plus an Error that is empty unless the ITOA
        /// database could not be reached.
        /// </summary>
        public class SystemEventList
        {
            public IEnumerable<SystemEvent> SystemEvents { get; set; }
            public string Error { get; set; }
        }

        /// <summary>
        /// Merges two lists that were each ordered by the same column and direction, as in the
        /// merge step of merge sort. The result is only fully ordered if both inputs were.
        /// </summary>
        private IEnumerable<SystemEvent> Sort(string column, bool ascending, List<SystemEvent> manualSystemEvents, List<SystemEvent> iTOAEvents)
        {
            int iTOA_ptr = 0;
            int manual_ptr = 0;
            List<SystemEvent> events = new List<SystemEvent>(iTOAEvents.Count() + manualSystemEvents.Count());

            Func<SystemEvent, SystemEvent, int> comparer;
            switch (column)
            {
                case "StartTime":
                    // The sign flip makes the result positive exactly when the ITOA event should
                    // come first. When ascending, an earlier ITOA event gives -1, times -1 is 1,
                    // so it is taken first. When descending, a later ITOA event gives a positive
                    // result directly.
                    comparer = (a, b) => DateTime.Parse(a.StartDate + " " + a.StartTime).CompareTo(DateTime.Parse(b.StartDate + " " + b.StartTime)) * (ascending ? -1 : 1);
                    break;
                case "LSCVSCause":
                    // A null cause compares lowest, as both lists order it, so that manual and
                    // database events without a cause sort as one group here.
                    comparer = (a, b) => string.Compare(a.LSCVSCause, b.LSCVSCause) * (ascending ? -1 : 1);
                    break;
                case "Description":
                    comparer = (a, b) => a.Description.CompareTo(b.Description) * (ascending ? -1 : 1);
                    break;
                case "Owner":
                    comparer = (a, b) => a.Owner.CompareTo(b.Owner) * (ascending ? -1 : 1);
                    break;
                case "Note":
                    comparer = (a, b) => a.Note.CompareTo(b.Note) * (ascending ? -1 : 1);
                    break;
                case "Voltage":
                    comparer = (a, b) => a.Voltage.CompareTo(b.Voltage) * (ascending ? -1 : 1);
                    break;
                case "ITOACause":
                    comparer = (a, b) => a.ITOACause.CompareTo(b.ITOACause) * (ascending ? -1 : 1);
                    break;
                default:
                    comparer = (a, b) => DateTime.Parse(a.StartDate + " " + a.StartTime).CompareTo(DateTime.Parse(b.StartDate + " " + b.StartTime)) * (ascending ? -1 : 1);
                    break;
            }

            // At each step the head of one list is compared with the head of the other and the
            // winner is appended. Ties take the manual event.
            while(iTOA_ptr < iTOAEvents.Count() && manual_ptr < manualSystemEvents.Count())
            {           
                int result = comparer(iTOAEvents[iTOA_ptr], manualSystemEvents[manual_ptr]);
                if (result > 0)
                {
                    events.Add(iTOAEvents[iTOA_ptr]);
                    iTOA_ptr++;
                }
                else
                {
                    events.Add(manualSystemEvents[manual_ptr]);
                    manual_ptr++;
                }
            }
            // Once either list runs out, the other's remainder is already in order and is appended
            // unchanged.
            if(iTOA_ptr < iTOAEvents.Count())
            {
                events.AddRange(iTOAEvents.Skip(iTOA_ptr));
            }
            if(manual_ptr < manualSystemEvents.Count())
            {
                events.AddRange(manualSystemEvents.Skip(manual_ptr));
            }

            return events;
        }

        /// <summary>
        /// One filter from the client grid. FieldName selects the column, SearchText and Operator
        /// are turned into SQL, and Type and isPivotColumn are carried but not read by these
        /// queries.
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
        /// Search request body: filters, the column to order by, and the direction used by both
        /// store queries and the merge.
        /// </summary>
        public class PostData
        {

            public IEnumerable<Search> Searches { get; set; }

            public string OrderBy { get; set; }

            public bool Ascending { get; set; }
        }

        /// <summary>
        /// The four checks differ only in their role string. An empty string lets every caller
        /// through; otherwise the whole string is passed to User.IsInRole as written.
        /// </summary>
        protected bool GetAuthCheck()
        {
            return (GetRoles == String.Empty || User.IsInRole(GetRoles));
        }

        protected bool PostAuthCheck()
        {
            return (PostRoles == String.Empty || User.IsInRole(PostRoles));
        }

        protected bool PatchAuthCheck()
        {
            return (PatchRoles == String.Empty || User.IsInRole(PatchRoles));
        }

        protected bool DeleteAuthCheck()
        {
            return (DeleteRoles == String.Empty || User.IsInRole(DeleteRoles));
        }
    }
    #endregion
}
