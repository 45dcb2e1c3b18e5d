namespace econnect.sync
{
    /// <summary>
    /// The rejected pieces of one rejection type in a run.
    /// </summary>
    public class MachineGeneralProductionRejection
    {
        public string RejectionTypeCode { get; set; }
        public double Count { get; set; }
    }
}
