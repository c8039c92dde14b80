using GSF.Data.Model;

namespace LSCVSReport.Model
{
    /// <summary>
    /// The note given to an outage event; ID is the outage APP_ID.
    /// </summary>
    public class NoteITOA
    {
        [PrimaryKey]
        public int ID { get; set; }
        public string Note { get; set; }
    }
}
