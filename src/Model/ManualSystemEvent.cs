/*
 * Holds a hand-entered system event as a table row and builds one from the client's SystemEvent,
 * joining its separate date and time strings into one DateTime.
 */
using GSF.Data.Model;
using System;

namespace LSCVSReport.Model
{
    /// <summary>
    /// A system event entered by hand and kept in the local database.
    /// </summary>
    public class ManualSystemEvent
    {
        public ManualSystemEvent()
        {

        }

        public ManualSystemEvent(SystemEvent systemEvent)
        {
            ID = systemEvent.ID;
            // Joins the two strings with a space: "2021-03-04" and "08:00:05.000" give 4 March
            // 2021 08:00:05. DateTime.Parse reads with the current culture and throws
            // FormatException on text it can't read.
            StartDate = DateTime.Parse(string.Format("{0} {1}", systemEvent.StartDate, systemEvent.StartTime));
            Description = systemEvent.Description;
            Owner = systemEvent.Owner;
            Voltage = systemEvent.Voltage;
            // ITOACause and IsITOA have no column here and are dropped.
            Cause = systemEvent.LSCVSCause;
            Note = systemEvent.Note;
        }

        [PrimaryKey(true)]
        public int ID { get; set; }
        public DateTime StartDate { get; set; }
        public string Description { get; set; }
        public string Owner { get; set; }
        public double Voltage { get; set; }
        public string Cause { get; set; }
        public string Note { get; set; }
    }
}
