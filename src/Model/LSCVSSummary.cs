using GSF.Data.Model;
using System;

namespace LSCVS.Model
{
    /// <summary>
    /// The review of a customer's sag events; PreEvent and PostEvent bound the impact window.
    /// </summary>
    public class LSCVSSummary
    {
        [PrimaryKey(true)]
        public int ID { get; set; }
        public int CustomerID { get; set; }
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
    }
}
