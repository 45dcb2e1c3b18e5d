using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace econnect.sync
{
    /// <summary>
    /// Runs a synchronization whenever a file that fits the filter in Trigger.Parameter (e.g.
    /// "*.csv") appears in the folder of an input item's Files data source. Runs never overlap: a
    /// file that comes during a run starts the next one.
    /// </summary>
    public class SyncTriggerFileDetected : ISyncTrigger
    {
        private readonly object _lock = new object();
        private SyncHelper _helper;
        private List<FileSystemWatcher> _watchers = new List<FileSystemWatcher>();

        public SyncTriggerFileDetected(SyncHelper helper)
        {
            _helper = helper;
        }

        public bool Start()
        {
            var data = _helper.Config.Data;
            var inputIds = data.Input?.Select(x => x.DataSourceId).ToList() ?? new List<int>();
            var folders = data.DataSources.Where(ds => ds.Type == DataSourceType.Files && inputIds.Contains(ds.Id))
                                          .Select(ds => ds.Source).Distinct();
            foreach (var folder in folders)
            {
                var watcher = new FileSystemWatcher(folder, data.Trigger.Parameter);
                watcher.Created += OnFileDetected;
                watcher.Renamed += OnFileDetected;
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
            }
            return _watchers.Count > 0;
        }

        public void Stop()
        {
            foreach (var watcher in _watchers)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
            _watchers.Clear();
        }

        private void OnFileDetected(object sender, FileSystemEventArgs e)
        {
            _helper.Delegate?.OnDebug("File detected => " + e.FullPath);
            lock (_lock)
            {
                new Sync(_helper).Execute();
            }
        }
    }
}
