using System;
using System.Collections.Generic;

namespace econnect.sync
{
    /// <summary>
    /// One production or preparation run of a machine, as the API's general production lists it.
    /// Durations and times are in seconds.
    /// </summary>
    public class MachineGeneralProduction
    {
        public string MachineId { get; set; }
        public string MachineCode { get; set; }
        public string MachineName { get; set; }
        public string DeviceName { get; set; }
        public string WorkOrder { get; set; }
        public string ReferenceCode { get; set; }
        public string PhaseCode { get; set; }
        public string PhaseDescription { get; set; }
        public string WorkerCode { get; set; }
        public string WorkerName { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public double Duration { get; set; }
        public double Quantity { get; set; }
        public double CountOK { get; set; }
        public double CountNG { get; set; }
        public double ReportedQuantity { get; set; }
        public double ReportedCountOK { get; set; }
        public double ReportedCountNG { get; set; }
        public double PreparationTime { get; set; }
        public double PreparationPieces { get; set; }
        public double PlannedPieces { get; set; }
        public double CycleTime { get; set; }
        public double IdealCycleTime { get; set; }
        public int NumberOfStops { get; set; }
        public double Oee { get; set; }
        public bool IsProduction { get; set; }
        public string WOExternalCode { get; set; }
        public string MachineExternalCode { get; set; }

        /// <summary>
        /// The rejected pieces itemised by rejection type.
        /// </summary>
        public List<MachineGeneralProductionRejection> Rejections { get; set; } = new List<MachineGeneralProductionRejection>();

        /// <summary>
        /// Not sent by the API: the total duration of the machine's stops during the run, added
        /// before the output is written.
        /// </summary>
        public double StopsTime { get; set; }
    }
}
