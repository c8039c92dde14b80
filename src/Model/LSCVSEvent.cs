using GSF.Data.Model;
using System;

namespace LSCVS.Model
{
    /// <summary>
    /// A voltage sag seen at a customer's meter.
    /// </summary>
    public class LSCVSEvent
    {
        [PrimaryKey(true)]
        public int ID { get; set; }
        public int? OpenXDAID { get; set; }
        public string Meter { get; set; }
        public DateTime EventStart { get; set; }
        // Magnitude is in per unit, Duration in seconds.
        public double Magnitude { get; set; }
        public double Duration { get; set; }
    }
}
