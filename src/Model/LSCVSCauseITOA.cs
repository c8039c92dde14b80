using GSF.Data.Model;

namespace LSCVSReport.Model
{
    /// <summary>
    /// The LSCVS cause given to an outage event; ID is the outage APP_ID.
    /// </summary>
    public class LSCVSCauseITOA
    {
        [PrimaryKey]
        public int ID { get; set; }
        public string Cause { get; set; }
    }
}
