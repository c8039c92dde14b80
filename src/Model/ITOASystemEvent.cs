/*
 * Maps a SystemEvent onto a row of the GENERIC_INTERRUPT table, copying its ID, cause, description
 * and voltage and joining its separate start date and time into one timestamp.
 */
using GSF.Data.Model;
using openXDA.Model;
using System;

namespace LSCVSReport.Model
{
    [TableName("GENERIC_INTERRUPT")]
    public class ITOASystemEvent
    {

        public ITOASystemEvent()
        {

        }

        public ITOASystemEvent(SystemEvent systemEvent)
        {
            APP_ID = systemEvent.ID;
            // Date and time are joined with a space and parsed under the current culture; text
            // that does not parse throws FormatException.
            SCHED_START_DATE = DateTime.Parse(string.Format("{0} {1}",systemEvent.StartDate, systemEvent.StartTime));
            INITIATING_CAUSE_CODE = systemEvent.ITOACause;
            STATION = systemEvent.Description;
            VOLTAGE_LEVEL = systemEvent.Voltage;

        }
        public int APP_ID { get; set; }
        public DateTime SCHED_START_DATE { get; set; }
        public string INITIATING_CAUSE_CODE { get; set; }
        public string STATION { get; set; }
        public Double VOLTAGE_LEVEL { get; set; }
    }
}
