/*
 * Flags enum of output kinds using bits 1, 2 and 4, so any combination fits in three bits.
 */
namespace econnect.sync
{
    [System.Flags]
    public enum SyncDataTypeOutput : int
    {
        GeneralProduction = 1,
        Users = 1 << 1,
        Machines = 1 << 2,
    }
}
