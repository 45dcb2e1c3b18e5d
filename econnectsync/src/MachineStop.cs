using System;

namespace econnect.sync
{
    /// <summary>
    /// A stop of a machine, as the API lists it. Duration is in seconds.
    /// </summary>
    public class MachineStop
    {
        public string MachineId { get; set; }
        public StopType Type { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public double Duration { get; set; }
    }
}
