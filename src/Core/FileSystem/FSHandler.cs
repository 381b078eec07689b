/*
 * Keeps one FileSystemWatcher, covering subfolders too, for each active synchronized folder whose
 * local path exists. It rebuilds that set whenever the path controller reports a changed folder.
 * Each created, changed, deleted or renamed path becomes a queued synchronization on the API
 * proxy. Start subscribes to the controller and builds the watchers, Stop unsubscribes and
 * disposes them all, and Dispose just calls Stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telmeria.Utility;

namespace Telmeria.Sysatia.Sync.FileSystem
{
    /// <summary>
    /// Watches the active synchronized folders and queues a synchronization of what changes in them.
    /// </summary>
    internal class FSHandler : IStopable, IDisposable
    {
        /// <summary>
        /// Handed to QueueSynchronization with every path as its millisecond argument.
        /// </summary>
        private const int MS_BEFORE_FLUSH = 2000;

        private readonly Dictionary<string, FileSystemWatcher> _watchers = new Dictionary<string, FileSystemWatcher>();

        public void Start()
        {
            Model.Instance.PathController.SynchronizedDirChanged += PathController_SynchronizedDirChanged;
            Refresh();
        }

        public void Stop()
        {
            Model.Instance.PathController.SynchronizedDirChanged -= PathController_SynchronizedDirChanged;
            lock (_watchers)
            {
                foreach (var watcher in _watchers.Values)
                    watcher.Dispose();
                _watchers.Clear();
            }
        }

        private void PathController_SynchronizedDirChanged(object sender, SynchronizedDirChangedEventArgs e)
        {
            Refresh();
        }

        /// <summary>
        /// One watcher per active synchronized folder, on its current local path.
        /// </summary>
        private void Refresh()
        {
            // Keyed by local path, so a folder whose path moves gets its old watcher disposed and
            // a new one built; two active folders on the same existing path make ToDictionary
            // throw.
            var wanted = Model.Instance.PathController.SynchronizedDirs
                .Where(s => s.IsActive && Directory.Exists(s.LocalPath))
                .ToDictionary(s => s.LocalPath, s => s.Name);
            lock (_watchers)
            {
                // The keys are copied with ToList because entries are removed from _watchers
                // inside the loop.
                foreach (var path in _watchers.Keys.Where(p => !wanted.ContainsKey(p)).ToList())
                {
                    _watchers[path].Dispose();
                    _watchers.Remove(path);
                }
                foreach (var path in wanted.Keys.Where(p => !_watchers.ContainsKey(p)))
                {
                    var watcher = new FileSystemWatcher(path) { IncludeSubdirectories = true };
                    watcher.Created += (s, e) => QueueSynchronization(e.FullPath);
                    watcher.Changed += (s, e) => QueueSynchronization(e.FullPath);
                    watcher.Deleted += (s, e) => QueueSynchronization(e.FullPath);
                    // A rename queues both the old and the new path, so the disappearance and the
                    // arrival are each synchronized.
                    watcher.Renamed += (s, e) => { QueueSynchronization(e.OldFullPath); QueueSynchronization(e.FullPath); };
                    watcher.EnableRaisingEvents = true;
                    _watchers[path] = watcher;
                    Log.Main.Debug("Watching {0} for {1}", path, wanted[path]);
                }
            }
        }

        private void QueueSynchronization(string path)
        {
            var proxy = Model.Instance.ApiProxy;
            // With no proxy the event is dropped, not queued for later.
            if (proxy == null)
                return;
            // Watcher events arrive on thread-pool threads, where an escaping exception would end
            // the process, so any failure resolving or queueing the path is only logged.
            try
            {
                proxy.QueueSynchronization(Model.Instance.PathController.GetStorableObject(path), MS_BEFORE_FLUSH);
            }
            catch (Exception ex)
            {
                Log.Main.Debug("Change on {0} not queued: {1}", path, ex);
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
