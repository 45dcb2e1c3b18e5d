/*
 * Flags enum of input data kinds, each member a distinct bit so they combine, for example
 * WorkOrder | Phase = 1 + 8 = 9.
 */
namespace econnect.sync
{
    [System.Flags]
    public enum SyncDataTypeInput : int
    {
        WorkOrder = 1,
        Reference = 1 << 1,
        Component = 1 << 2,
        Phase = 1 << 3,
        PhaseReference = 1 << 4,
        Worker = 1 << 5,
        WorkOrderWorker = 1 << 6,
        CycleTime = 1 << 7
    }
}
