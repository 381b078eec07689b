/*
 * Tracks synchronization progress as totals, completed counts and byte counts for uploads,
 * downloads and other operations. Change events add to or subtract from the totals, bandwidth
 * reports add transferred bytes both to the shared status and to a per-change tally, and
 * completion or failure of a change uses that tally to correct or roll back the byte counts.
 * Status fields change only under _statusLock, and readers get a cloned snapshot.
 */
using System;
using System.Collections.Generic;
using Telmeria.Utility;
using Telmeria.Sysatia.Interface;

namespace Telmeria.Sysatia.Sync.AI
{
    /// <summary>
    /// All fields are value types, so the MemberwiseClone in Clone gives a copy that later updates
    /// do not touch.
    /// </summary>
    public class SynchronizationStatus : ICloneable
    {
        public SynchronizationStatus() { }

        public int TotalDownloads { get; internal set; }
        public int CompletedDownloads { get; internal set; }
        public long TotalBytesToDownload { get; internal set; }
        public long BytesDownloaded { get; internal set; }

        public int TotalUploads { get; internal set; }
        public int CompletedUploads { get; internal set; }
        public long TotalBytesToUpload { get; internal set; }
        public long BytesUploaded { get; internal set; }

        public int TotalMiscOperations { get; internal set; }
        public int CompletedMiscOperations { get; internal set; }

        public object Clone() { return this.MemberwiseClone(); }
    }

    class SynchronizationProgressManager
    {
        SynchronizationStatus _status;
        readonly object _statusLock = new object();
        /// <summary>
        /// A concurrent dictionary, so per-change byte tallies can be read and written outside
        /// _statusLock; it maps each change to bytes reported for it so far.
        /// </summary>
        IDictionary<Change, long> _currentOperations;

        /// <summary>
        /// Changes already known when the manager is built are counted into the totals exactly as
        /// AddOperation would count them.
        /// </summary>
        public SynchronizationProgressManager(IEnumerable<Change> initialChanges = null)
        {
            _currentOperations = new System.Collections.Concurrent.ConcurrentDictionary<Change, long>();
            _status = new SynchronizationStatus();
            if (initialChanges != null)
            {
                foreach(Change item in initialChanges)
                {
                    HandleChange(item.Action, item.File.Size);
                }
            }
        }

        /// <summary>
        /// inc is 1 for an added change and -1 for a removed one, with size negated to match.
        /// Example: adding a 300-byte upload gives TotalUploads +1 and TotalBytesToUpload +300, and
        /// removing it undoes both. Other actions count only, ignoring size.
        /// </summary>
        private void HandleChange(Change.ActionType action, long size, int inc = 1)
        {
            lock (_statusLock)
            {
                switch (action)
                {
                    case Change.ActionType.Upload:
                        _status.TotalUploads += inc;
                        _status.TotalBytesToUpload += size;
                        break;

                    case Change.ActionType.Download:
                        _status.TotalDownloads += inc;
                        _status.TotalBytesToDownload += size;
                        break;

                    default:
                        _status.TotalMiscOperations += inc;
                        break;
                }
            }
        }

        public void AddOperation(object sender, ChangeEventArgs e)
        {
            Change change = e.What;
            HandleChange(change.Action, change.File.Size);
        }

        public void RemoveOperation(object sender, ChangeEventArgs e)
        {
            Change change = e.What;
            HandleChange(change.Action, -change.File.Size, -1);
        }

        /// <summary>
        /// Only the status is reset; per-change tallies in _currentOperations are kept.
        /// </summary>
        public void Clear()
        {
            lock (_statusLock)
                _status = new SynchronizationStatus();
        }

        /// <summary>
        /// Reports whose target is not a Change are ignored entirely.
        /// </summary>
        public void BandwidthConsumed(object sender, BandwidthConsumedEventArgs e)
        {
            Change change = e.Target as Change;
            if (change == null)
            {
                return;
            }

            lock (_statusLock)
            {
                switch (e.Channel)
                {
                    case Channel.Upload:
                        _status.BytesUploaded += e.Bytes;
                        break;

                    case Channel.Download:
                        _status.BytesDownloaded += e.Bytes;
                        break;
                }
            }

            long currentBytes;
            // A missing key leaves currentBytes at 0, so the first report for a change starts its
            // tally.
            _currentOperations.TryGetValue(change, out currentBytes);
            _currentOperations[change] = currentBytes + e.Bytes;
        }

        /// <summary>
        /// Returns file size minus bytes counted for the change. Example: size 1000 with 1024
        /// reported gives -24, with 900 reported gives +100, and with no tally gives +1000, so
        /// adding it makes the byte total reflect exactly the file size.
        /// </summary>
        private long GetByteShift(Change c)
        {
            long currentBytes;
            _currentOperations.TryGetValue(c, out currentBytes);
            currentBytes = -(currentBytes - c.File.Size); // We overshot the size of the file (this is because some algorithms send file by chunk, with size overshooting)

            if (currentBytes != 0)
            {
                Log.Main.Debug("Byte count for {0} shifted of {1} bytes.", c.File.FullPath, currentBytes);
            }
            return currentBytes;
        }

        /// <summary>
        /// Called while _statusLock is held, GetByteShift corrects the byte total so a finished
        /// transfer counts exactly its file size.
        /// </summary>
        public void OperationCompleted(Change c)
        {
            lock (_statusLock)
            {
                switch (c.Action)
                {
                    case Change.ActionType.Upload:
                        _status.CompletedUploads++;
                        _status.BytesUploaded += GetByteShift(c);
                        break;

                    case Change.ActionType.Download:
                        _status.CompletedDownloads++;
                        _status.BytesDownloaded += GetByteShift(c);
                        break;

                    default:
                        _status.CompletedMiscOperations++;
                        break;
                }
            }
            _currentOperations.Remove(c); // Regardless, there is no more operations for this change object
        }

        /// <summary>
        /// Subtracts what was reported for the failed change so partial transfers do not stay in
        /// the byte totals; total and completed counts are left unchanged.
        /// </summary>
        public void OperationFailed(Change c)
        {
            long currentBytes;
            _currentOperations.TryGetValue(c, out currentBytes);
            lock (_statusLock)
            {
                switch (c.Action)
                {
                    case Change.ActionType.Upload:
                        _status.BytesUploaded -= currentBytes; // Rollback
                        break;

                    case Change.ActionType.Download:
                        _status.BytesDownloaded -= currentBytes; // Rollback
                        break;
                }
            }
            _currentOperations.Remove(c);
        }

        public SynchronizationStatus GetCurrentStatus()
        {
            lock (_statusLock)
            {
                // The clone is taken under the lock, so callers see a consistent set of values.
                return (SynchronizationStatus)_status.Clone();
            }
        }
    }
}
