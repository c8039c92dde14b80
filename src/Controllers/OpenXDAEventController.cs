using System.Collections.Generic;
using System.Linq;
using GSF.Data;
using GSF.Data.Model;
using LSCVS.Model;

namespace LSCVSReport.Controllers
{
    public class OpenXDAEventController
    {
        #region [ Helper Functions ]

        /// <summary>
        /// Ranks the summary's events, the most severe first: the lowest Magnitude, then the
        /// longest Duration. Severity is the rank, and only rank 0 is marked IsMostSevere.
        /// </summary>
        /// <param name="connection">The connection to use; null opens one from settingsCategory.</param>
        /// <returns>The count of links updated.</returns>
        public static int SortSummaryEvents(string settingsCategory, LSCVSSummary summary, AdoDataConnection connection)
        {
            if (connection == null)
            {
                using (AdoDataConnection newConnection = new AdoDataConnection(settingsCategory))
                    return SortSummaryEvents(settingsCategory, summary, newConnection);
            }

            TableOperations<LSCVSSummaryEvent> tblSummaryEvent = new TableOperations<LSCVSSummaryEvent>(connection);
            TableOperations<LSCVSEvent> tblEvent = new TableOperations<LSCVSEvent>(connection);

            List<LSCVSSummaryEvent> sumEvts = tblSummaryEvent.QueryRecordsWhere("LSCVSSummaryID = {0}", summary.ID)
                .Select(sumEvt => new { Link = sumEvt, Event = tblEvent.QueryRecordWhere("ID = {0}", sumEvt.LSCVSEventID) })
                .OrderBy(item => item.Event.Magnitude)
                .ThenByDescending(item => item.Event.Duration)
                .Select(item => item.Link)
                .ToList();

            int result = 0;
            for (int i = 0; i < sumEvts.Count; i++)
            {
                sumEvts[i].Severity = i;
                sumEvts[i].IsMostSevere = i == 0;
                result += tblSummaryEvent.UpdateRecord(sumEvts[i]);
            }

            return result;
        }

        #endregion [ Helper Functions ]
    }
}
