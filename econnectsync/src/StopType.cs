/*
 * Enum of stop kinds stored in a byte, numbered 0 for EmergencyStop through 4 for Others.
 */
namespace econnect.sync
{
    public enum StopType : byte
    {
        EmergencyStop,
        ProposeStop,
        Stop,
        Shutdown,
        Others
    }
}
