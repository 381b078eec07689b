/*
 * Buffers synchronisation changes keyed by container and path, works out which changes must wait
 * for others, and hands them out one at a time. Put first folds a delete and a copy of the same
 * file into one rename. It then computes dependencies and files the change either in the ordered
 * processable set, which signals PendingChanges, or in a pending list that FlushPending later
 * moves across. GetNextChange starts a change and watches its status, so a finished change leaves
 * the buffer and a failed one takes the changes it depends on with it. The shared collections are
 * touched under a lock on the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telmeria.Sysatia.Sync.Miscellaneous;
using Telmeria.Sysatia.Sync;
using System.Threading;
using Telmeria.Utility;
using Telmeria.Sysatia.Interface;

namespace Telmeria.Sysatia.Sync.AI
{
    /// <summary>
    /// Also serves as a pipeline element through ProcessChange, which feeds each incoming change
    /// into Put.
    /// </summary>
    internal class ChangeBuffer : IDisposable, IPipelineElement
    {
        /// <summary>
        /// Every buffered change, indexed by its container-qualified path key. A key is removed
        /// once its list empties, so a failed TryGetValue means nothing is buffered at that path.
        /// </summary>
        private Dictionary<string, List<Change>> _byPath;
        /// <summary>
        /// Ordered by ChangeOrderer. GetNextChange scans it in that order, so the comparer decides
        /// which eligible change is handed out first.
        /// </summary>
        private SortedSet<Change> _processableChanges;
        /// <summary>
        /// Changes for which ComputeDependencies returned false, namely plain deletes and copies,
        /// held until FlushPending moves them into the processable set.
        /// </summary>
        private ICollection<Change> _unprocessableChanges;
        /// <summary>
        /// Starts unsignalled and is set by the handler attached in the constructor. Because it is
        /// auto-reset, several pushes before a wait collapse into one release of a single waiter.
        /// </summary>
        private AutoResetEvent _changePushedEvent;

        public ChangeBuffer()
        {
            _byPath = new Dictionary<string,List<Change>>();
            _processableChanges = new SortedSet<Change>(new ChangeOrderer());
            _unprocessableChanges = new List<Change>();
            _changePushedEvent = new AutoResetEvent(false);

            // Subscribing here sets the wait handle on every RaiseChangePushedEvent, including
            // pushes from FlushPending.
            ChangePushed += (s, e) => _changePushedEvent.Set();
        }

        public event EventHandler<ChangeEventArgs> ChangePushed;

        public event EventHandler<ChangeEventArgs> ChangeRemoved;

        /// <summary>
        /// handle to wait (and infinite loop) until next change arrival without polling
        /// </summary>
        public WaitHandle PendingChanges { get { return _changePushedEvent; } }

        /// <summary>
        /// Indicates whether this instance has actionable changes.
        /// </summary>
        public bool HasProcessableChanges
        {
            get
            {
                // Pending changes count too, so this is true even when nothing can be handed out
                // until FlushPending runs.
                return _processableChanges.Count > 0 || _unprocessableChanges.Count > 0;
            }
        }

        /// <summary>
        /// Add a change to the buffer.
        /// </summary>
        /// <param name="ch"></param>
        public void Put(Change ch)
        {
            lock (this)
            {
                // The change is filed under this key even when DetectMove replaces it with a
                // rename.
                string key = MakePathKey(ch.File.Container, ch.File.RelativePath);

                // we try to detect if the 'delete' part of a move operation appeared before the
                // 'put/mkdir' part
                ch = DetectMove(ch, key);

                // Runs after DetectMove so the dependencies belong to the change actually stored,
                // not to the cancelled one.
                bool processable = ComputeDependencies(ch);

                List<Change> changes;
                if (!_byPath.TryGetValue(key, out changes))
                {
                    changes = new List<Change>();
                    _byPath.Add(key, changes);
                }
                // The change is indexed by path even when it is held back, so later changes at
                // this path can find it in ComputeDependencies and DetectMove.
                changes.Add(ch);

                if (processable)
                {
                    _processableChanges.Add(ch);
                    RaiseChangePushedEvent(ch);
                }
                else
                {
                    _unprocessableChanges.Add(ch);
                }
            }
        }

        /// <summary>
        /// Being an iterator, this buffers nothing until the caller enumerates the result. The same
        /// change is then yielded unchanged.
        /// </summary>
        public IEnumerable<Change> ProcessChange(Change ch)
        {
            Put(ch);
            yield return ch;
        }

        /// <summary>
        /// Gets the next change we can process (no more dependencies).
        /// </summary>
        /// <param name="expectedTypes">any combinations of Change.ActionType to restrict the type change we need</param>
        /// <returns></returns>
        public Change GetNextChange(Change.ActionType expectedTypes)
        {
            lock (this)
            {
                // The mask test accepts a change only when all its action bits lie inside
                // expectedTypes: with Upload | Download, an Upload qualifies while a RemoteDelete
                // does not. Null is returned when nothing qualifies.
                Change ret = _processableChanges.FirstOrDefault(c => (c.Action & expectedTypes) == c.Action && c.CanBeProcessed);
                if (ret != null)
                {
                    // Subscribing before Doing means any status change from then on reaches
                    // OnChangeStatusChanged, which removes the change once it is Done or Failed.
                    ret.StatusChanged += OnChangeStatusChanged;
                    ret.Doing();
                }
                return ret;
            }
        }

        /// <summary>
        /// Retries previously unprocessable changes.
        /// </summary>
        public void FlushPending()
        {
            lock (this)
            {
                if (_unprocessableChanges.Count == 0)
                    return;

                foreach (var pendingChange in _unprocessableChanges)
                {
                    if (pendingChange.Status == Change.ChangeStatus.Todo)
                    {
                        ComputeDependencies(pendingChange);
                        _processableChanges.Add(pendingChange);
                        RaiseChangePushedEvent(pendingChange);
                    }
                }
                _unprocessableChanges.Clear();
            }
        }

        /// <summary>
        /// Clears this instance.
        /// </summary>
        public void Clear()
        {
            // Changes are dropped without Cancel and without ChangeRemoved events, and the wait
            // handle keeps whatever signal it has.
            lock(this)
            {
                _processableChanges.Clear();
                _unprocessableChanges.Clear();
                _byPath.Clear();
            }
        }

        /// <summary>
        /// Computes the given change dependencies with regard of the other changes of this instance.
        /// </summary>
        /// <param name="ch">The Change we compute the dependencies of</param>
        /// <returns>True if the change has no dependency (ie. can be processed).</returns>
        private bool ComputeDependencies(Change ch)
        {
            // Creates wait for a pending mkdir of their parent folder. A child delete is added as
            // a dependency of a pending parent delete, so children go first. Renames and copies
            // make pending work at their source path wait for them. Only plain deletes and copies
            // come back false.
            bool hasNoDependency = true;
            // create operations MUST depends on previous "mkdir" operation for the same directory if any
            // delete operations MUST depends on previous "delete/rename" operation if any

            string parent = RootPathController.SplitLastElement(ch.File.RelativePath).Item1;

            switch (ch.Action)
            {
                case Change.ActionType.RemoteMkdir:
                case Change.ActionType.Upload:
                    // An empty parent means the item sits at the container root, so there is no
                    // folder change to wait on.
                    if (!string.IsNullOrEmpty(parent))
                        ch.AddDependencies(GetByPath(ch.File.Container, parent, c => c.Action == Change.ActionType.RemoteMkdir));
                    break;
                case Change.ActionType.LocalMkdir:
                case Change.ActionType.Download:
                    if (!string.IsNullOrEmpty(parent))
                        ch.AddDependencies(GetByPath(ch.File.Container, parent, c => c.Action == Change.ActionType.LocalMkdir));
                    break;
                case Change.ActionType.RemoteDelete:
                    if (!string.IsNullOrEmpty(parent))
                    {
                        // Only the first matching parent delete receives the dependency.
                        Change parentDelete = GetByPath(ch.File.Container, parent, c => c.Action == Change.ActionType.RemoteDelete).FirstOrDefault();
                        if (parentDelete != null)
                            parentDelete.AddDependency(ch);
                    }
                    // Reached directly for a RemoteDelete, this yields false. Reached from the
                    // rename case through goto, the action differs and the earlier value survives:
                    // a RemoteRename stays true, while a RemoteCopy was already set false above.
                    hasNoDependency = hasNoDependency && ch.Action != Change.ActionType.RemoteDelete;
                    break;
                case Change.ActionType.LocalDelete:
                    if (!string.IsNullOrEmpty(parent))
                    {
                        Change parentLocalDelete = GetByPath(ch.File.Container, parent, c => c.Action == Change.ActionType.LocalDelete).FirstOrDefault();
                        if (parentLocalDelete != null)
                            parentLocalDelete.AddDependency(ch);
                    }
                    hasNoDependency = hasNoDependency && ch.Action != Change.ActionType.LocalDelete;
                    break;
                case Change.ActionType.RemoteRename:
                case Change.ActionType.RemoteCopy:
                    foreach (Change conflict in GetByPath(ch.File.Container, ch.File.RelativePath, c =>
                        !object.ReferenceEquals(c, ch) &&
                         c.Status == Change.ChangeStatus.Todo &&
                        (c.Action == Change.ActionType.RemoteRename ||
                         c.Action == Change.ActionType.Upload ||
                         c.Action == Change.ActionType.RemoteDelete)))
                    {
                        conflict.AddDependency(ch);
                    }

                    string remoteTargetParent = RootPathController.SplitLastElement(ch.RenamedFilePath).Item1;
                    if (!string.IsNullOrEmpty(remoteTargetParent))
                        ch.AddDependencies(GetByPath(ch.RenamedContainer, remoteTargetParent, c => c.Action == Change.ActionType.RemoteMkdir));

                    hasNoDependency = hasNoDependency && ch.Action != Change.ActionType.RemoteCopy;
                    // Falls into the delete case so that a pending delete of the source's parent
                    // also waits for this change.
                    goto case Change.ActionType.RemoteDelete;
                case Change.ActionType.LocalRename:
                case Change.ActionType.LocalCopy:
                    foreach (Change conflict in GetByPath(ch.File.Container, ch.File.RelativePath, c =>
                        !object.ReferenceEquals(c, ch) &&
                         c.Status == Change.ChangeStatus.Todo &&
                        (c.Action == Change.ActionType.LocalRename ||
                         c.Action == Change.ActionType.Download ||
                         c.Action == Change.ActionType.LocalDelete)))
                    {
                        conflict.AddDependency(ch);
                    }

                    string localTargetParent = RootPathController.SplitLastElement(ch.RenamedFilePath).Item1;
                    if (!string.IsNullOrEmpty(localTargetParent))
                        ch.AddDependencies(GetByPath(ch.RenamedContainer, localTargetParent, c => c.Action == Change.ActionType.LocalMkdir));

                    hasNoDependency = hasNoDependency && ch.Action != Change.ActionType.LocalCopy;
                    goto case Change.ActionType.LocalDelete;
            }
            return hasNoDependency;
        }

        private IEnumerable<Change> GetByPath(IContainer cont, string relativePath, Func<Change, bool> predicate)
        {
            List<Change> changes;
            // Returns a lazy filter over the live list rather than a snapshot.
            if (_byPath.TryGetValue(MakePathKey(cont, relativePath), out changes))
                return changes.Where(predicate);

            return Enumerable.Empty<Change>();
        }

        /// <summary>
        /// Detects whether a change consists in doing the move of a file.
        /// </summary>
        /// <param name="ch">The change we want to check.</param>
        /// <param name="pathKey">The path concerned by the change.</param>
        /// <returns>The change corresponding to the move detection.</returns>
        private Change DetectMove(Change ch, string pathKey)
        {
            List<Change> changes;
            // Folders, empty files and paths with nothing buffered are never treated as half of a
            // move.
            if (!ch.File.Folder && ch.File.Size > 0 && _byPath.TryGetValue(pathKey, out changes))
            {
                if ((ch.Action & (Change.ActionType.RemoteDelete | Change.ActionType.RemoteCopy)) != 0)
                {
                    var otherAction = ch.Action == Change.ActionType.RemoteCopy ? Change.ActionType.RemoteDelete : Change.ActionType.RemoteCopy;
                    var otherHalf = changes.FirstOrDefault(c => c.Action == otherAction && c.Status== Change.ChangeStatus.Todo);
                    if (otherHalf != null)
                    {
                        Log.Main.Info("Remote move detected for {0}", ch.File.FullPath);
                        // The earlier half is removed with ChangeRemoved fired, and the incoming
                        // one is cancelled. Neither is kept: a fresh RemoteRename built from the
                        // copy half's target replaces them, with a size delta of zero.
                        InternalRemove(otherHalf, false, true);
                        ch.Cancel();

                        // move the 'copied' one
                        Change copyChange = (ch.Action == Change.ActionType.RemoteCopy ? ch : otherHalf);
                        return new Change(copyChange.File, Change.ActionType.RemoteRename, copyChange.RenamedFilePath, copyChange.RenamedContainer, copyChange.IsVirtual, 0);
                    }
                }

                // Same pairing as above for the local side, producing a LocalRename.
                if ((ch.Action & (Change.ActionType.LocalDelete | Change.ActionType.LocalCopy)) != 0)
                {
                    var otherAction = (ch.Action == Change.ActionType.LocalCopy ? Change.ActionType.LocalDelete : Change.ActionType.LocalCopy);
                    var otherHalf = changes.FirstOrDefault(c => c.Action == otherAction && c.Status == Change.ChangeStatus.Todo);
                    if (otherHalf != null)
                    {
                        Log.Main.Info("Remote move detected for {0}", ch.File.FullPath);
                        InternalRemove(otherHalf, false, true);
                        ch.Cancel();

                        // move the 'copied' one
                        Change copyChange = (ch.Action == Change.ActionType.LocalCopy ? ch : otherHalf);
                        return new Change(copyChange.File, Change.ActionType.LocalRename, copyChange.RenamedFilePath, copyChange.RenamedContainer, copyChange.IsVirtual, 0);
                    }
                }
            }
            return ch;
        }

        /// <summary>
        /// Cancels the change even when its path is not indexed, in which case it returns false.
        /// With withDeps it first removes, depth first, every change this one depends on, iterating
        /// a copy of DependsOn.
        /// </summary>
        private bool InternalRemove(Change ch, bool withDeps, bool fireEvent)
        {
            if (withDeps)
            {
                foreach (var dep in ch.DependsOn.ToList())
                    InternalRemove(dep, withDeps, fireEvent);
            }

            ch.Cancel();

            string path = MakePathKey(ch.File.Container, ch.File.RelativePath);
            List<Change> changes;
            if (!_byPath.TryGetValue(path, out changes))
                return false;

            changes.Remove(ch);
            if (changes.Count == 0)
                _byPath.Remove(path);

            // The removal event fires only when the change was found in one of the two collections
            // and fireEvent is set; otherwise the miss is only logged.
            if (!_processableChanges.Remove(ch) && !_unprocessableChanges.Remove(ch))
                Log.Main.Info("Can't remove {0} on {1}.", ch.Action, ch.File.FullPath);
            else if (fireEvent)
                RaiseChangeRemovedEvent(ch);
            return true;
        }

        private void OnChangeStatusChanged(object sender, EventArgs args)
        {
            // May run on whichever thread sets the status, hence the lock around the removal.
            Change ch = sender as Change;
            if (ch != null)
            {
                // Unsubscribing first stops later status changes from reaching this handler. A
                // Done change is removed alone; a Failed one also removes what it depends on. No
                // ChangeRemoved event is raised in either case.
                if (ch.Status == Change.ChangeStatus.Done || ch.Status == Change.ChangeStatus.Failed)
                {
                    ch.StatusChanged -= OnChangeStatusChanged;
                    lock (this)
                    {
                        InternalRemove(ch, ch.Status == Change.ChangeStatus.Failed, false);
                    }
                }
            }
        }

        private void RaiseChangePushedEvent(Change c)
        {
            if (ChangePushed != null)
                ChangePushed(this, new ChangeEventArgs(c));
        }

        private void RaiseChangeRemovedEvent(Change c)
        {
            if (ChangeRemoved != null)
                ChangeRemoved(this, new ChangeEventArgs(c));
        }

        private static string MakePathKey(IContainer sync, string relativePath)
        {
            // For a container named "docs" and path "a/b.txt" the key is "docs/a/b.txt". The
            // dictionary uses its default ordinal comparer, so case matters.
            return sync.Name + '/' + relativePath;
        }

        public void Dispose()
        {
            // Only the wait handle is released; buffered changes and event subscribers are left as
            // they are.
            _changePushedEvent.Dispose();
        }
    }
}
