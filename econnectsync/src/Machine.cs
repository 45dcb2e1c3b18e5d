/*
 * Holds one machine as the API returns it. ConnectionDatabase.ExecuteOutputMachines copies it into
 * a Row for the Machines table, with Id written as KeyId and Comment as Observations. The last
 * record's Updated becomes the item's new LastModified.
 */
using System;

namespace econnect.sync
{
    /// <summary>
    /// A machine of the cloud service, as the API lists it.
    /// </summary>
    public class Machine
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public DateTime Created { get; set; }
        public DateTime Updated { get; set; }
        public string Model { get; set; }
        public string MachineUse { get; set; }
        public string Comment { get; set; }
        public string OrderNumber { get; set; }
        public int TimeToStop { get; set; }
        public int TargetNumber { get; set; }
        public string MeasureUnitId { get; set; }
        public int TimeToSuggestStop { get; set; }
        public string Code { get; set; }
        public string ExternalCode { get; set; }
    }
}
