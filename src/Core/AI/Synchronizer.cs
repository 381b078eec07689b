/*
 * Runs a background thread that reconciles each synchronized directory's local files, stored
 * database records and remote account listing, and pushes the resulting changes to the producer.
 * Model events add directories to a pending dictionary keyed by directory name. The thread wakes
 * on a forced-sync signal, on cancellation, or when the full-sync interval runs out. It then takes
 * and clears the pending set under a lock and merges the three path-sorted streams for each entry.
 * A ManualResetEvent shared with the producer side orders the two: the thread waits on it, resets
 * it while indexing, and sets it again itself on errors or when it pushed nothing. The thread
 * starts only after model initialization completes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Linq;
using System.Timers;
using Telmeria.Utility;
using Telmeria.Sysatia.Sync.Miscellaneous;
using Telmeria.Sysatia.Interface;
using Telmeria.Sysatia.Sync.Library.Interface.PlatformSpecific;

namespace Telmeria.Sysatia.Sync.AI {
  internal partial class Synchronizer : IDisposable {
    public const int DATABASE_IDX = 0;
    public const int FILESYSTEM_IDX = 1;
    public const int REMOTE_IDX = 2;

    /// <summary>
    /// Set at once by TriggerSynchronization or later by the one-shot timer; wakes Synchronize
    /// before the full-sync interval ends, without queueing every directory.
    /// </summary>
    AutoResetEvent _forcedSyncEvent;
    /// <summary>
    /// AutoReset is false, so each Start fires the Elapsed handler once.
    /// </summary>
    System.Timers.Timer _forcedSyncEventTimer;
    /// <summary>
    /// Signalled when the state rises above Paused, releasing the wait loop in Synchronize.
    /// </summary>
    AutoResetEvent _stateChangedEvent;
    /// <summary>
    /// Shared with the producer side; reset by this thread for the length of an indexing pass.
    /// </summary>
    ManualResetEvent _prodConsMutex;
    CancellationToken _cancelToken;

    Thread _thread;

    SysatiaApiProducer _producer;

    /// <summary>
    /// Directory name to the objects to rescan in it; every access here locks the dictionary itself
    /// because event handlers and the sync thread both touch it.
    /// </summary>
    public Dictionary<string, List<IStorableObject>> _pendingSynchronizations;
    ICacheHelper _localCacheHelper;

    /// <summary>
    /// Local filesystem entry; the folder flag comes from PathUtils.IsDirectory and the FileInfo is
    /// kept for hash and update checks in GetAndApplyChanges.
    /// </summary>
    class LocalObject : StorableObjectDescriptor {
      public readonly FileInfo Info;
      public LocalObject(IContainer container, string relativePath, FileInfo info) :
        base(container, relativePath, PathUtils.IsDirectory(info), null)
      {
        this.Info = info;
      }
    }

    /// <summary>
    /// The thread is created here but only started by Model_InitializationDoneEvent; the four model
    /// subscriptions made below are removed in Dispose.
    /// </summary>
    public Synchronizer(ManualResetEvent mutex, SysatiaApiProducer producer, CancellationToken cancelToken)
    {
      _thread = new Thread(this.Synchronize) { Name = "Synchronizer", IsBackground = true };

      _prodConsMutex = mutex;
      _cancelToken = cancelToken;
      _producer = producer;

      _pendingSynchronizations = new Dictionary<string, List<IStorableObject>>();
      _localCacheHelper = new DBCacheHelper<LocalCacheEntry>(Model.Instance.CurrentAccount);

      _forcedSyncEvent = new AutoResetEvent(false);
      _forcedSyncEventTimer = new System.Timers.Timer() { AutoReset = false };
      _forcedSyncEventTimer.Elapsed += (src, args) =>  _forcedSyncEvent.Set();
      _stateChangedEvent = new AutoResetEvent(false);

      Model.Instance.InitializationDoneEvent += this.Model_InitializationDoneEvent;
      Model.Instance.PathController.SynchronizedDirChanged += this.PathController_SynchronizedDirChanged;
      Model.Instance.StateManager.StateChangedEvent += this.StateManager_StateChangedEvent;
      Model.Instance.ConflictEvent += this.Instance_ConflictEvent;
    }

    /// <summary>
    /// A conflict queues the second object for a rescan; a null second object is ignored.
    /// </summary>
    void Instance_ConflictEvent(object sender, ConflictEventArgs e) {
      if (e.Second != null)
        QueueSynchronization(File.FromIStorableObject(e.Second, true), 5000);
    }

    void StateManager_StateChangedEvent(object sender, StateChangedEventArgs e)
    {
      // Crossing from Paused or below to above it wakes the thread; dropping to Idle from a state
      // above Connecting clears the local hash cache, so later passes recompute local hashes.
      if (e.OldState <= StateManager.State.Paused && e.NewState > StateManager.State.Paused) {
        _stateChangedEvent.Set();
      } else if (e.NewState == StateManager.State.Idle && e.OldState > StateManager.State.Connecting) {
            _localCacheHelper.Clear();
      }
    }

    void Model_InitializationDoneEvent(object sender, EventArgs e)
    {
      // Starting the thread before queueing lets the first pass pick up every directory once it is
      // signalled or its interval runs out.
      _thread.Start();
      QueueEveything();
    }

    void PathController_SynchronizedDirChanged(object sender, SynchronizedDirChangedEventArgs args)
    {
      // An added or changed directory that is active is queued; a removed or inactive one is
      // dropped from the pending set so the next pass skips it.
      if (args.Kind != SynchronizedDirChangedEventArgs.EventKind.Removed && args.Sync.IsActive) {
        this.QueueSynchronization(args.Sync.File, 5000);
      }
      else {
        lock (_pendingSynchronizations) {
          this._pendingSynchronizations.Remove(args.Sync.Name);
        }
      }
    }

    /// <summary>
    /// For a folder prefix, lists the account under it and, unless it is the root (empty relative
    /// path), prepends the folder itself when it exists remotely. For a non-folder prefix, a
    /// missing or filtered object gives an empty list, and an object that turns out to be a remote
    /// folder is listed again through the folder branch.
    /// </summary>
    IEnumerable<IStorableObject> GetRemoteList(SynchronizedDir container, IStorableObject prefix, CancellationToken token, Func<string, bool> excludeFilter)
    {
      IEnumerable<IStorableObject> list;
      if (prefix.Folder) {
        list = Model.Instance.CurrentAccount.List(prefix, token, true, excludeFilter);
        if (prefix.RelativePath != string.Empty) {
          IStorableObject dirRemote = Model.Instance.CurrentAccount.Exists(prefix, token);
          list = (dirRemote == null ? Enumerable.Empty<IStorableObject>() : new IStorableObject[] { dirRemote }).Concat(list);
        }
      } else {
        IStorableObject src = Model.Instance.CurrentAccount.Exists(prefix, token);
        if (src == null || excludeFilter(src.RelativePath)) {
          list = Enumerable.Empty<IStorableObject>();
        }
        else if (src.Folder) {
          list = this.GetRemoteList(container, src, token, excludeFilter);
        } else {
          list = new IStorableObject[] { src };
        }
      }

      return list;
    }

    /// <summary>
    /// Returns true when the exception is a known filesystem problem: the path is temporarily
    /// blacklisted, logged and reported as an item error, and the caller skips it. Any other
    /// exception returns false so the caller can rethrow. PathTooLongException is an IOException,
    /// so it is tested first to get its own message; other IOExceptions keep e.Message.
    /// </summary>
    bool ProcessFileSystemException(string path, Exception e, bool isDir = false)
    {
      bool ret = true;
      string str = e.Message;

      if (e is PathTooLongException) {
        str = Translations.INDEX_TOO_LONG;
      } else if (e is NotSupportedException || e is ArgumentException) {
        str = Translations.INDEX_ILLEGAL_NAME;
      } else if (e is System.Security.SecurityException || e is UnauthorizedAccessException) {
        str = Translations.INDEX_UNAUTHORIZED;
      } else if (!(e is System.IO.IOException)) {
        ret = false;
      }

      if (ret) {
        Model.Instance.ApiProxy.TemporaryBlackList(path, isDir);
        Log.Main.Warn("While trying to list {0}, skip: {1}", path, e);
        Model.Instance.RaiseSynchronizationStatusEvent(this, new SynchonizationStatusEventArgs(SynchonizationStatusEventArgs.eStatus.SynchronizationItemError, new File(path), 0, str));
      } else {
        Log.Main.Error("Unknown error while trying to list {0}, abort: {1}", path, e);
      }

      return ret;
    }

    /// <summary>
    /// Pairs a directory path with its live entry enumerator; since the enumerator is a reference,
    /// copies of this struct share the same position.
    /// </summary>
    private struct DirEnumerator
    {
      public string Path;
      public IEnumerator<string> Entries;
    }

    /// <summary>
    /// Iterative depth-first listing that yields each entry before descending into it. When a
    /// subfolder is found its enumerator is pushed and becomes current; once it is exhausted it is
    /// popped and Peek resumes the parent where it stopped. Filtered entries are skipped, and a
    /// filtered folder is never descended.
    /// </summary>
    IEnumerable<LocalObject> DoRecursiveListing(SynchronizedDir sync, FileInfo baseDir, Func<string, bool> excludeFilter)
    {
      Stack<DirEnumerator> dirStack = new Stack<DirEnumerator>();
      // Base directory path relative to the sync root; empty when the base is the root, in which
      // case the root itself is not yielded.
      string relPath = RootPathController.NormalizedPath(baseDir.FullName.Length <= sync.LocalPath.Length ? string.Empty : baseDir.FullName.Substring(sync.LocalPath.Length));
      if (!string.IsNullOrEmpty(relPath))
        yield return new LocalObject(sync, RootPathController.NormalizedPath(relPath), baseDir);
      dirStack.Push(new DirEnumerator() { Path = baseDir.FullName, Entries = PlatformManager.Instance.EnumerateDirectory(baseDir.FullName).GetEnumerator() });

      while (dirStack.Count > 0) {
        DirEnumerator curDir = dirStack.Peek();
        while (true) {
          try {
            // A failing MoveNext abandons the rest of that directory after reporting it.
            if (!curDir.Entries.MoveNext()) break;
          } catch (Exception e) {
            ProcessFileSystemException(curDir.Path, e, isDir: true);
            break;
          }
          var curObj = curDir.Entries.Current;
          // Strips the sync root prefix, e.g. root C:\S and entry C:\S\a\b give a\b before
          // normalization.
          var relativePath = RootPathController.NormalizedPath(curObj.Substring(sync.LocalPath.Length));
          if (excludeFilter(relativePath))
            continue;

          FileInfo info;
          try {
            info = new FileInfo(curObj);
          }
          catch (Exception e) {
            if (ProcessFileSystemException(curObj, e, isDir: false))
              continue;
            else
              throw;
          }
          LocalObject obj = new LocalObject(sync, relativePath, info);
          yield return obj;
          if (obj.Folder) {
            // The subfolder has already been yielded; if opening it fails with a known error only
            // its contents are skipped.
            try {
              curDir = new DirEnumerator() { Path = curObj, Entries = PlatformManager.Instance.EnumerateDirectory(curObj).GetEnumerator() };
              dirStack.Push(curDir);
            } catch (Exception e) {
              if (!ProcessFileSystemException(curObj, e, isDir: false))
                throw;
            }
          }
        }

        dirStack.Pop();
      }
    }

    /// <summary>
    /// FileInfo.Exists is false for directories, so an existing file yields just itself, a folder
    /// yields itself (unless it is the root) plus its whole tree, and a missing path yields
    /// nothing.
    /// </summary>
    IEnumerable<LocalObject> EnumerateLocalFiles(SynchronizedDir sync, string relativePath, Func<string, bool> excludeFilter)
    {
      if (excludeFilter(relativePath))
        return Enumerable.Empty<LocalObject>();

      var localPath = RootPathController.Combine(sync.LocalPath, relativePath);
      var info = new FileInfo(localPath);
      var descriptor = new LocalObject(sync, relativePath, info);
      if (info.Exists)
        return new LocalObject[] { descriptor };
      if (descriptor.Folder)
        return this.DoRecursiveListing(sync, info, excludeFilter);
      return Enumerable.Empty<LocalObject>();
    }

    /// <summary>
    /// Holds the lock on the directory collection while queueing, so it cannot change during the
    /// iteration.
    /// </summary>
    public void QueueEveything(int msBeforeFlush = 5000)
    {
      lock (Model.Instance.PathController.SynchronizedDirs) {
        foreach (var sync in Model.Instance.PathController.SynchronizedDirs)
          this.QueueSynchronization(sync.File, msBeforeFlush);
      }
    }

    /// <summary>
    /// Stopping the timer first makes each call restart the delay: 3000 then 1000 fires once, 1000
    /// ms after the second call. Zero or less signals immediately.
    /// </summary>
    public void TriggerSynchronization(int msToWait)
    {
      _forcedSyncEventTimer.Stop();
      if (msToWait > 0) {
        _forcedSyncEventTimer.Interval = msToWait;
        _forcedSyncEventTimer.Start();
      }
      else {
        _forcedSyncEvent.Set();
      }
    }

    void Synchronize()
    {
      DateTime beginRemote = DateTime.Now;

      bool timeStop;
      int forcedSynchronizationTime;
      while (!_cancelToken.IsCancellationRequested) {
        timeStop = false;

        // The option is read in minutes on every loop, so changes take effect on the next wait.
        var fullSyncInterval = new TimeSpan(0, (int)GlobalOptions.Instance.TimeBetweenSynchronization, 0);
        // Remaining time until the next full pass, e.g. a 10 minute interval with 4 minutes
        // elapsed waits 360000 ms; the cap keeps the cast to int from overflowing.
        forcedSynchronizationTime = (int)Math.Min((fullSyncInterval - (DateTime.Now - beginRemote)).TotalMilliseconds, int.MaxValue);
        // Only a timeout or an already expired interval counts as a full pass and queues every
        // directory; a forced signal processes only what is already pending.
        if (forcedSynchronizationTime <= 0 ||
          WaitHandle.WaitAny(new WaitHandle[] { _forcedSyncEvent, _cancelToken.WaitHandle }, forcedSynchronizationTime) == WaitHandle.WaitTimeout) {
          timeStop = true;
          QueueEveything(-1);
        }

        if (_cancelToken.IsCancellationRequested)
          return;

        while (Model.Instance.StateManager.CurrentState <= StateManager.State.Paused) {
          WaitHandle.WaitAny(new WaitHandle[] { _stateChangedEvent, _cancelToken.WaitHandle });
          if (_cancelToken.IsCancellationRequested)
            return;
        }

        // Waits until the other side releases the event, then resets it to hold it during this
        // pass.
        _prodConsMutex.WaitOne();
        _prodConsMutex.Reset();

        // Read once per pass so every directory in the pass uses the same cancellation token.
        CancellationToken activityCancelToken = Model.Instance.ActivityCancelToken;

        Model.Instance.RaiseSynchronizationStatusEvent(this, new SynchonizationStatusEventArgs(SynchonizationStatusEventArgs.eStatus.IndexationStart, null));

        Dictionary<string, List<IStorableObject>> pendingSynchroCopy;
        // Copy and clear under the lock, so requests made during processing go to the next pass.
        lock (_pendingSynchronizations) {
          pendingSynchroCopy = new Dictionary<string, List<IStorableObject>>(_pendingSynchronizations);
          _pendingSynchronizations.Clear();
        }

        bool didSomething = false;

        // Hash to remote object for every non-empty remote file listed so far in this pass, across
        // directories; DetectCopy uses it to find copy sources.
        var remoteMd5 = new Dictionary<IHash, IStorableObject>();
        var fileToProcess = new List<IStorableObject>();
        Func<string, bool> excludeFilter = FilterHandler.Instance.IsFiltered;
        foreach (KeyValuePair<string, List<IStorableObject>> kv in pendingSynchroCopy) {
          SynchronizedDir sync = Model.Instance.PathController.GetSynchronizedDirByName(kv.Key);
          fileToProcess.Clear();

          try {
            if (!sync.IsActive)
              continue;

            // A missing local root deactivates the directory and persists that instead of treating
            // every file as deleted.
            if (!Directory.Exists(sync.LocalPath)) {
              sync.IsActive = false;
              sync.Save();
              continue;
            }

            // An inconsistent directory discards its stored files and rescans from its root
            // instead of the queued entries.
            if (!sync.IsConsistent) {
              Log.Main.Warn("Synchronization directory " + sync.Name + " is corrupted. Synchronize it from scratch.");
              sync.FlushFiles();
              fileToProcess.Add(sync.File);
            } else {
              fileToProcess.AddRange(kv.Value);
            }

            // All remote lists are fetched before any merge, so remoteMd5 already holds this
            // directory's remote files when copies are detected.
            Dictionary<IStorableObject, IStorableObject[]> remoteLists = new Dictionary<IStorableObject, IStorableObject[]>();
            foreach (IStorableObject file in fileToProcess) {
              remoteLists[file] = GetRemoteList(sync, file, activityCancelToken, excludeFilter).ToArray();
              
              foreach (var remote in remoteLists[file].Where(obj => obj.Size > 0))
                remoteMd5[remote.Hash] = remote;
            }

            // CheckHealth runs before each entry, stopping work if the directory was deactivated
            // meanwhile; an entry counts as done when GetAndApplyChanges pushed at least one
            // change.
            foreach (IStorableObject file in fileToProcess.Where(file => sync.CheckHealth()) // no use continuing synchronizing if the sync has been deactivated
                                               .Where(file =>
                                                      GetAndApplyChanges(sync,
                                                                         EnumerateLocalFiles(sync, file.RelativePath, excludeFilter),
                                                                         sync.ContainedFiles(file.RelativePath).Where(f => !excludeFilter(f.RelativePath)),
                                                                         remoteLists[file],
                                                                         remoteMd5,
                                                                         activityCancelToken))) {
              didSomething = true;
            }
          }
          catch (UnauthorizedAccessException e) {
            Log.Main.Warn("Got UnauthorizedAccessException, sync folder {0} may be missing: {1}", sync.LocalPath, e);
            Model.Instance.RaiseSynchronizationStatusEvent(this, new SynchonizationStatusEventArgs(SynchonizationStatusEventArgs.eStatus.IndexationError, sync.File, 0, Translations.INDEX_UNAUTHORIZED));
            _prodConsMutex.Set();
          }
          catch (TimeoutException) {
            Log.Main.Warn("Got a timeout during synchronization of {0}.", sync.Name);
            _prodConsMutex.Set();
          }
          catch (IOException e) {
            Log.Main.Warn("Got a IO exception during synchronization of {0}: {1}", sync.LocalPath, e);
            Model.Instance.RaiseSynchronizationStatusEvent(this, new SynchonizationStatusEventArgs(SynchonizationStatusEventArgs.eStatus.IndexationError, sync.File, 0, e.Message));
            _prodConsMutex.Set();
          }
          catch (ThreadAbortException) {
            return;
          }
          catch (OperationCanceledException) {
            // this happens when the cancel token is canceled, that means we won't synchronize anymore. So just return
            break;
          }
          catch (Exception e)
          {
            Log.Main.Error("Got exception during synchronization of {0}: {1}", sync.LocalPath, e);
            Model.Instance.RaiseSynchronizationStatusEvent(this, new SynchonizationStatusEventArgs(SynchonizationStatusEventArgs.eStatus.IndexationError, sync.File, 0, e.Message));
            _prodConsMutex.Set();
          }
        }

        // A flush is asked for only when something was pushed and the activity was not cancelled;
        // otherwise the event is released here.
        if (didSomething && !activityCancelToken.IsCancellationRequested)
          _producer.Buffer.FlushPending();
        else
          _prodConsMutex.Set();

        // The full-sync baseline moves only after a full pass, so forced passes do not postpone
        // the next full rescan.
        if (timeStop)
          beginRemote = DateTime.Now;

        GC.Collect();
        
        Model.Instance.RaiseSynchronizationStatusEvent(this, new SynchonizationStatusEventArgs(SynchonizationStatusEventArgs.eStatus.IndexationEnd, null));
      }
    }

    /// <summary>
    /// Null current returns newOne, and ties return newOne; e.g. (null, "b") gives "b" and ("a",
    /// "b") gives "a".
    /// </summary>
    static string GetMinimum(string current, string newOne, System.StringComparer comparer)
    {
      if (current == null)
        return newOne;
      return comparer.Compare(current, newOne) < 0 ? current : newOne;
    }

    /// <summary>
    /// Three-way merge over path-sorted local, database and remote streams. Each round takes the
    /// smallest head path and consumes every head equal to it, e.g. local [a,b], db [a], remote
    /// [b,c] gives rounds a (local+db), b (local+remote) and c (remote only). Returns true if
    /// PushChanges accepted at least one set of changes.
    /// </summary>
    bool GetAndApplyChanges(SynchronizedDir sync, IEnumerable<LocalObject> localEnumerable, IEnumerable<File> dbEnumerable, IEnumerable<IStorableObject> remoteEnumerable, Dictionary<IHash, IStorableObject> remoteMd5, CancellationToken token)
    {
      var comparer = new PathComparer();
      var local = localEnumerable.OrderBy(o => o.RelativePath, comparer).GetEnumerator();
      var database = dbEnumerable.OrderBy(o => o.RelativePath, comparer).GetEnumerator();
      var remote = remoteEnumerable.OrderBy(o => o.RelativePath, comparer).GetEnumerator();
      bool localOk = local.MoveNext(), dbOk = database.MoveNext(), remoteOk = remote.MoveNext();

      long i = 0;
      while (true)
      {
        token.ThrowIfCancellationRequested();

        string minimum = null;
        if (localOk)
          minimum = local.Current.RelativePath;
        if (dbOk)
          minimum = GetMinimum(minimum, database.Current.RelativePath, comparer);
        if (remoteOk)
          minimum = GetMinimum(minimum, remote.Current.RelativePath, comparer);

        if (minimum == null)
          break;

        File localFile = null,
          dbFile = null;
        IStorableObject remoteFile = null;

        if (dbOk && database.Current.RelativePath == minimum) {
          dbFile = database.Current;
          dbOk = database.MoveNext();
        }
        if (remoteOk && remote.Current.RelativePath == minimum) {
          remoteFile = remote.Current;
          remoteOk = remote.MoveNext();
        }
        if (localOk && local.Current.RelativePath == minimum) {
          // A local entry with no stored record, or one of a different kind, starts from a blank
          // file with a minimum date; otherwise it starts as a copy of the stored record.
          if (dbFile == null || dbFile.Folder != local.Current.Folder)
            localFile = new File(minimum, sync, DateTime.MinValue, 0, null, local.Current.Folder);
          else {
            localFile = new File();
            localFile.CopyFrom(dbFile, true);
          }

          if (!localFile.Folder && localFile.NeedsUpdate(local.Current.Info))
          {
            // Cached hashes are keyed by path and last write time and reused only when their size
            // matches the current length; a fresh hash is stored back in the cache.
            IHash localHash = _localCacheHelper.Get(sync, localFile.RelativePath, local.Current.Info.LastWriteTimeUtc);
            if (localHash == null || localHash.Size != local.Current.Info.Length) {
              try {
                Log.Main.Debug("Recompute local hash for {0}", localFile.LocalPath);
                // FileShare.ReadWrite lets files still open for writing elsewhere be hashed.
                using (System.IO.FileStream st = System.IO.File.Open(localFile.LocalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                  localHash = Model.Instance.CurrentAccount.ComputeHash(remoteFile, st, token);
                }
              } catch (Exception e) {
                if (e is IOException || e is UnauthorizedAccessException) {
                  Log.Main.Info("Skip file {0} because of a filesystem issue: {1}", localFile.LocalPath, e);
                  // The database and remote heads for this path were already advanced, so a
                  // skipped local file produces no change for that path in this pass.
                  localOk = local.MoveNext();
                  continue;
                }
                else
                  throw;
              }
              _localCacheHelper.Put(sync, localFile.RelativePath, local.Current.Info.LastWriteTimeUtc, localHash);
            }
            localFile.Hash = localHash;
          }

          localFile.Update(local.Current.Info);
          localOk = local.MoveNext();
        }

        // Changes with a local file mark it dirty; otherwise the dirty status of whichever of the
        // three objects exists is cleared.
        Change[] changes = DetectCopy(ChangeChecker.CheckChange(localFile, dbFile, remoteFile), remoteMd5).ToArray();
        if (changes.Any() && localFile != null)
          Model.Instance.DirtyObjects.MarkAsDirty(localFile);
        else
          Model.Instance.DirtyObjects.ClearStatus(localFile ?? dbFile ?? remoteFile);

        if (_producer.PushChanges(changes))
          ++i;
      }

      return i != 0;
    }

    /// <summary>
    /// Lazily replaces each upload of a non-empty, non-folder file whose hash and size match a
    /// remote object at another full path with a RemoteCopy from that remote object to the upload's
    /// path; all other changes pass through unchanged.
    /// </summary>
    IEnumerable<Change> DetectCopy(IEnumerable<Change> sourceChanges, IDictionary<IHash, IStorableObject> remoteObjects)
    {
      foreach (var change in sourceChanges) {
        if (change.Action == Change.ActionType.Upload &&
          change.File.Size > 0 &&
          !change.File.Folder)
        {
          IStorableObject src = null;
          if (remoteObjects.TryGetValue(change.File.Hash, out src) &&
            src.Size == change.File.Size &&
            src.GetFullPath() != change.File.FullPath)
          {
            Log.Main.Debug("Copy detected from " + src.GetFullPath() + " to " + change.File.FullPath);
            File remote = File.FromIStorableObject(src, true);
            yield return new Change(remote, Change.ActionType.RemoteCopy, change.File.RelativePath, change.File.Container, change.IsVirtual, change.ByteDelta);
            continue;
          }
        }
        yield return change;
      }
    }

    public void Dispose()
    {
      // Removes the handlers added in the constructor, then waits up to one second for the thread
      // before aborting it.
      Model.Instance.InitializationDoneEvent -= this.Model_InitializationDoneEvent;
      Model.Instance.PathController.SynchronizedDirChanged -= this.PathController_SynchronizedDirChanged;
      Model.Instance.StateManager.StateChangedEvent -= this.StateManager_StateChangedEvent;
      Model.Instance.ConflictEvent -= this.Instance_ConflictEvent;

      if (_thread != null)
      if (_thread.IsAlive && !_thread.Join(1000)) {
        _thread.Abort();
      }
    }
  }
}
