/*
 * Carries one joined row of a summary and its most severe event, and splits it back into the two
 * table rows. GetEvent copies the event columns and GetSummary the summary columns, while
 * Customer, StartDate and StartTime go into neither.
 */
using System;

namespace LSCVS.Model
{
    /// <summary>
    /// Maps rows of the LSCVSRecord view: a summary with its most severe event and its customer's
    /// name. ID is the summary's.
    /// </summary>
    public class LSCVSRecord
    {
        public int ID { get; set; }
        public int? OpenXDAID { get; set; }
        public int CustomerID { get; set; }
        public string Customer { get; set; }
        public string Meter { get; set; }
        public DateTime EventStart { get; set; }
        // The date and time parts of EventStart, as the client shows and sends them.
        public string StartDate { get; set; }
        public string StartTime { get; set; }
        public double Magnitude { get; set; }
        public double Duration { get; set; }
        public DateTime PreEvent { get; set; }
        public DateTime PostEvent { get; set; }
        public bool SelfCaused { get; set; }
        public bool Reviewed { get; set; }
        public bool ErroneouslyTriggered { get; set; }
        public bool SARFI80 { get; set; }
        public bool InstantenousImpact { get; set; }
        public bool Impact { get; set; }
        public int ParentEventID { get; set; }
        public bool ParentEventITOA { get; set; }

        /// <summary>
        /// The event keeps ID 0, because this row's ID belongs to the summary. An update or delete
        /// keyed on the event needs its real ID set first, while an insert can leave it to the
        /// identity key.
        /// </summary>
        public LSCVSEvent GetEvent()
        {
            return new LSCVSEvent()
            {
                OpenXDAID = OpenXDAID,
                Meter = Meter,
                EventStart = EventStart,
                Magnitude = Magnitude,
                Duration = Duration
            };
        }

        /// <summary>
        /// ID is copied, so the result can update the summary row this record came from. The
        /// record's CustomerID and review flags go with it.
        /// </summary>
        public LSCVSSummary GetSummary()
        {
            return new LSCVSSummary()
            {
                ID = ID,
                CustomerID = CustomerID,
                PreEvent = PreEvent,
                PostEvent = PostEvent,
                SelfCaused = SelfCaused,
                Reviewed = Reviewed,
                ErroneouslyTriggered = ErroneouslyTriggered,
                SARFI80 = SARFI80,
                InstantenousImpact = InstantenousImpact,
                Impact = Impact,
                ParentEventID = ParentEventID,
                ParentEventITOA = ParentEventITOA
            };
        }
    }
}
