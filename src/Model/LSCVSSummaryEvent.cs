using GSF.Data.Model;

namespace LSCVS.Model
{
    /// <summary>
    /// Links an event to a summary; Severity 0 is the most severe.
    /// </summary>
    public class LSCVSSummaryEvent
    {
        [PrimaryKey(true)]
        public int ID { get; set; }
        public int LSCVSSummaryID { get; set; }
        public int LSCVSEventID { get; set; }
        public int Severity { get; set; }
        public bool IsMostSevere { get; set; }
    }
}
