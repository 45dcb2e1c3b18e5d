/*
 * Enum of trigger kinds: run once, run on a schedule, or run on file detection.
 */
namespace econnect.sync
{
    public enum SyncConfigTriggerType
    {
        Once,
        Schedule,
        FileDetected
    }
}
