namespace LSCVSReport.Model
{
    /// <summary>
    /// A system event as the client sees it: a manual one or one of the outage database, told
    /// apart by IsITOA.
    /// </summary>
    public class SystemEvent
    {
        public SystemEvent()
        {

        }

        public SystemEvent(ManualSystemEvent manualSystemEvent)
        {
            ID = manualSystemEvent.ID;
            StartDate = manualSystemEvent.StartDate.ToString("yyyy-MM-dd");
            StartTime = manualSystemEvent.StartDate.ToString("HH:mm:ss.fff");
            Description = manualSystemEvent.Description;
            Owner = manualSystemEvent.Owner;
            Note = manualSystemEvent.Note;
            LSCVSCause = manualSystemEvent.Cause;
            // Manual events have no outage cause; the ITOACause filter compares the same "N/A".
            ITOACause = "N/A";
            Voltage = manualSystemEvent.Voltage;
            IsITOA = false;
        }

        public int ID { get; set; }
        public string StartDate { get; set; }
        public string StartTime { get; set; }
        public string Description { get; set; }
        public string Owner { get; set; }
        public string Note { get; set; }
        public string LSCVSCause { get; set; }
        public string ITOACause { get; set; }
        public double Voltage { get; set; }
        public bool IsITOA { get; set; }
    }
}
