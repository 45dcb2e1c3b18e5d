namespace econnect.sync
{
    /// <summary>
    /// Runs one synchronization inside Start. Start then returns false, as nothing stays running.
    /// </summary>
    public class SyncTriggerOnce : ISyncTrigger
    {
        private SyncHelper _helper;

        public SyncTriggerOnce(SyncHelper helper)
        {
            _helper = helper;
        }

        public bool Start()
        {
            new Sync(_helper).Execute();
            return false;
        }

        public void Stop()
        {
        }
    }
}
