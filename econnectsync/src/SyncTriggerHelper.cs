/*
 * Maps a configured trigger type to a new trigger object that shares the given SyncHelper. Once,
 * Schedule and FileDetected each get their own class.
 */
namespace econnect.sync
{
    public static class SyncTriggerHelper
    {
        public static ISyncTrigger Create(SyncConfigTriggerType type, SyncHelper helper)
        {
            switch (type)
            {
                case SyncConfigTriggerType.Once:
                    return new SyncTriggerOnce(helper);
                case SyncConfigTriggerType.Schedule:
                    return new SyncTriggerSchedule(helper);
                case SyncConfigTriggerType.FileDetected:
                    return new SyncTriggerFileDetected(helper);
                // Any other value yields null, so callers must check the result before using it.
                default:
                    return null;

            }
        }
    }
}
