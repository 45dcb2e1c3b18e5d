/*
 * Carries the state that one synchronization pass shares: the loaded config, the delegate that
 * receives progress and errors, an API client built with that delegate, and one processor per data
 * source id. Processors are created on first request and reused after that, and Dispose releases
 * them all.
 */
using System;
using System.Collections.Generic;

namespace econnect.sync
{
    public class SyncHelper : IDisposable
    {
        public SyncConfig Config { get; set; }
        public ISyncDelegate Delegate { get; set; }
        public ApiClient ApiClient { get; set; }
        public IDictionary<int, ISyncProcessor> SyncProcessors { get; set; } = new Dictionary<int, ISyncProcessor>();

        public SyncHelper(SyncConfig config, ISyncDelegate del)
        {
            Config = config;
            Delegate = del;
            ApiClient = new ApiClient(del);
        }

        public ISyncProcessor FindOrCreateProcessor(DataSource dataSource)
        {
            ISyncProcessor proc = null;

            // A null result from SyncProcessorHelper.Create is not cached, so a later call tries
            // to connect again.
            if (!SyncProcessors.TryGetValue(dataSource.Id, out proc))
            {
                proc = SyncProcessorHelper.Create(dataSource, Delegate);
                if (proc != null)
                {
                    SyncProcessors.Add(dataSource.Id, proc);
                }
            }

            return proc;
        }

        public ISyncProcessor FindProcessor(int dataSourceId)
        {
            ISyncProcessor proc;
            if (SyncProcessors.TryGetValue(dataSourceId, out proc))
            {
                return proc;
            }
            return null;
        }

        public void Dispose()
        {
            foreach (var k in SyncProcessors.Keys)
            {
                SyncProcessors[k].Dispose();
            }
            // After Clear the cache is empty, so FindProcessor returns null until processors are
            // created again.
            SyncProcessors.Clear();
        }
    }
}
