/*
 * Runs the consumer side of a producer/consumer sync loop: it takes queued changes from a
 * ChangeBuffer and runs each one as a task against the local file system and the remote account.
 * Run waits on cancellation, new changes or a finished task, then calls DispatchChanges until both
 * pools refuse more work. Uploads and downloads go to a pool of at most 5 tasks and every other
 * action to a pool of at most 10. Each task runs ProcessChange, which picks a handler from the
 * action table, retries failures and records outcomes. EndTask marks the change done or failed and
 * wakes Run, and EndSynchronization resets per-round state and releases the producer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Telmeria.Sysatia.Interface;
using Telmeria.Sysatia.Interface.Exceptions;
using Telmeria.Sysatia.Sync.Database;
using Telmeria.Sysatia.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Sysatia.Sync.Miscellaneous;
using Telmeria.Utility;

namespace Telmeria.Sysatia.Sync.AI
{
    /// <summary>
    /// Consumer doing GET, PUT, COPY, MOVE and DELETE operations.
    /// </summary>
    class SysatiaApiConsumer : IThreadable
    {
        /// <summary>
        /// Maximum number of concurrent large operation
        /// </summary>
        private const uint LARGE_POOL_SIZE = 5;
        /// <summary>
        /// Maximum number of concurrent miscellaneous operations
        /// </summary>
        private const uint MISC_POOL_SIZE = 10;

        /// <summary>
        /// Token whose wait handle is slot 0 in Run's WaitAny; once it is signalled the thread loop
        /// ends.
        /// </summary>
        private readonly CancellationToken _cancelToken;
        private readonly ChangeBuffer _buffer;
        private readonly IAccount _webservice;
        /// <summary>
        /// Shared with the producer: reset while this consumer works and set again in
        /// EndSynchronization.
        /// </summary>
        private readonly ManualResetEvent _prodConsMutex;
        /// <summary>
        /// Auto-reset so that each EndTask wakes Run exactly once to dispatch into the slot just
        /// freed.
        /// </summary>
        private readonly AutoResetEvent _taskDoneEvent;
        /// <summary>
        /// Maps each action to its handler. A handler returns false, or throws, to report failure,
        /// and ProcessChange treats both as a failed attempt.
        /// </summary>
        private readonly IDictionary<Change.ActionType, Func<Change, CancellationToken, bool>> _handleChangeTable;
        /// <summary>
        /// Running tasks keyed to their change. Each pool is locked on itself by DispatchInPool and
        /// EndTask, since continuations finish on pool threads.
        /// </summary>
        private Dictionary<Task<bool>, Change> _largeOperationPool;
        private Dictionary<Task<bool>, Change> _miscOperationPool;
        /// <summary>
        /// Local paths whose change failed every attempt, with the time of failure.
        /// RefreshBlacklist drops entries older than 30 minutes.
        /// </summary>
        private readonly IDictionary<String, DateTime> _blackList;
        /// <summary>
        /// Remote full paths already claimed in this round, either by a planned conflict rename or
        /// by a missing-file check. ResolveConflict skips them when choosing a free name.
        /// </summary>
        private readonly ICollection<String> _conflictingNames;
        /// <summary>
        /// Containers whose synchronization tag has already been set this round. It is cleared in
        /// EndSynchronization so each round tags them again.
        /// </summary>
        private readonly HashSet<SynchronizedDir> _syncedDirs;
        /// <summary>
        /// Set when any operation reports that the quota is exceeded. While it is set,
        /// ProcessChange refuses remote-writing actions, until EndSynchronization resets it.
        /// </summary>
        private bool _exceedsQuota;
        /// <summary>
        /// Counts task failures caused by the quota. The quota event fires only when this is
        /// non-zero.
        /// </summary>
        private int _opsFailedDueToQuota;
        private SynchronizationProgressManager _progressManager;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="buffer">Buffer of changes</param>
        /// <param name="webservice">Webservice use to do operations</param>
        /// <param name="mutex">Mutex used to sleep when not in synchronized state</param>
        /// <param name="cancelToken">Token used to cancel operations</param>
        public SysatiaApiConsumer(ChangeBuffer buffer, IAccount webservice, ManualResetEvent mutex, CancellationToken cancelToken)
        {
            // Subscribes the progress manager to buffer pushes and bandwidth use, so status tracks
            // queued work and transferred bytes from construction on.
            _buffer = buffer;
            _webservice = webservice;
            _prodConsMutex = mutex;
            _taskDoneEvent = new AutoResetEvent(false);
            _cancelToken = cancelToken;
            _handleChangeTable = new Dictionary<Change.ActionType, Func<Change, CancellationToken, bool>>
            {
                { Change.ActionType.RemoteMkdir, DoRemoteMkdir },
                { Change.ActionType.LocalMkdir, DoLocalMkdir },
                { Change.ActionType.RemoteDelete, DoRemoteDelete },
                { Change.ActionType.LocalDelete, DoLocalDelete },
                { Change.ActionType.RemoteRename, DoRemoteRename },
                { Change.ActionType.LocalRename, DoLocalRename },
                { Change.ActionType.RemoteCopy, DoRemoteCopy },
                { Change.ActionType.LocalCopy, DoLocalCopy },
                { Change.ActionType.Upload, DoUpload },
                { Change.ActionType.Download, DoDownload },
                { Change.ActionType.GenerateThumbs, DoGenerateThumbs }
            };
            // Both collections use the platform file-system comparer, so path lookups follow the
            // file system's case rules.
            _blackList = new ConcurrentDictionary<string, DateTime>(PlatformManager.Instance.FileSystemComparer);
            _conflictingNames = new HashSet<string>(PlatformManager.Instance.FileSystemComparer);
            _syncedDirs = new HashSet<SynchronizedDir>();
            _progressManager = new SynchronizationProgressManager(null);
            _buffer.ChangePushed += _progressManager.AddOperation;
            _webservice.BandwidthConsumed += _progressManager.BandwidthConsumed;
        }

        /// <summary>
        /// Matches runs of characters that Path.GetInvalidFileNameChars reports. The trailing +
        /// lets a run of several bad characters be replaced by one underscore.
        /// </summary>
        private static readonly Regex _illegalCharacters = new Regex(string.Format("[{0}]+", Regex.Escape(new string(Path.GetInvalidFileNameChars()))));

        #region Properties

        /// <summary>
        /// Gets the current synchronization status.
        /// </summary>
        public SynchronizationStatus CurrentStatus
        {
            // Guards against a null progress manager and returns null instead of a status.
            get { return _progressManager == null ? null : _progressManager.GetCurrentStatus(); }
        }

        #endregion

        #region Main methods

        /// <summary>
        /// Runs the thread.
        /// </summary>
        public void Run()
        {
            // Pools are created here, not in the constructor, so each Run starts with empty pools.
            _largeOperationPool = new Dictionary<Task<bool>, Change>((int)LARGE_POOL_SIZE);
            _miscOperationPool = new Dictionary<Task<bool>, Change>((int)MISC_POOL_SIZE);
            WaitHandle[] wh = { _cancelToken.WaitHandle, _buffer.PendingChanges, _taskDoneEvent };
            // WaitAny returns the index of the signalled handle. Index 0 is the cancellation
            // token, so the loop exits on cancel, and any other wake-up triggers a dispatch pass.
            while (WaitHandle.WaitAny(wh) != 0)
            {
                // Work is done only in states ordered at or after Idle. In any earlier state the
                // pending changes are discarded instead.
                if (Model.Instance.StateManager.CurrentState >= StateManager.State.Idle)
                {
                    // Reset tells the producer that the consumer is busy. EndSynchronization sets
                    // it again.
                    _prodConsMutex.Reset();
                    try
                    {
                        // Empty pools mean a new round is starting, so expired blacklist entries
                        // are pruned and the start event fires only once per round.
                        if (_largeOperationPool.Count == 0 && _miscOperationPool.Count == 0)
                        {
                            RefreshBlacklist();
                            Model.Instance.RaiseSynchronizationStatusEvent(this, new SynchonizationStatusEventArgs(SynchonizationStatusEventArgs.eStatus.SynchronizationStart, null, 0, null));
                        }
                        // Repeats until neither pool accepts a change, because it is full or has
                        // nothing of its kinds. Later work is picked up when _taskDoneEvent or
                        // PendingChanges wakes the loop.
                        while (DispatchChanges())
                            ; // noop
                    }
                    catch (Exception ex)
                    {
                        // An exception while dispatching is logged and the loop keeps running. It
                        // does not end the thread.
                        Log.Main.Error("Error in consumer: {0}", ex);
                    }
                }
                else
                    _buffer.Clear();

                // Checked after every wake-up. When the buffer reports nothing processable, round
                // state is reset and the producer is released.
                if (!_buffer.HasProcessableChanges)
                    EndSynchronization();
            }
            Log.Main.Info("Cancelled. Exit thread.");
        }

        #endregion

        #region Handle operations

        /// <summary>
        /// Uploads the local file with its creation and modification times as metadata. Afterwards
        /// it stamps LastUploadDate and updates the stored record, unless the change is virtual or
        /// cancelled.
        /// </summary>
        private bool DoUpload(Change change, CancellationToken token)
        {
            Log.Main.Info("Upload : " + change.File.LocalPath + " => " + change.File.FullPath + " (size: " + change.File.Size + ")");
            // A missing file or a size different from the queued size means the file changed after
            // the change was queued. UnrecoverableError makes ProcessChange give up at once
            // instead of retrying.
            var fileInfo = new FileInfo(change.File.LocalPath);
            if (!fileInfo.Exists)
                throw new UnrecoverableError("local file not found");

            if (fileInfo.Length != change.File.Size)
                throw new UnrecoverableError("local file changed.");
            
            // FileShare.ReadWrite lets other processes keep writing the file while it is read for
            // upload.
            using (var stream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Dates are written in the round-trip "s" pattern, yyyy-MM-ddTHH:mm:ss with no
                // offset. DoDownload parses them back with the same pattern.
                _webservice.Put(stream, change.File, token, change, new Dictionary<string, string>
                {
                    { "hubiclocalcreationdate", fileInfo.CreationTimeUtc.ToString("s") },
                    { "hubiclocallastmodified", fileInfo.LastWriteTimeUtc.ToString("s") }
                });
                if (!change.IsVirtual && !token.IsCancellationRequested)
                {
                    change.File.LastUploadDate = DateTime.UtcNow;
                    Model.Instance.DBHandler.Update(change.File);
                }
            }
            return true;
        }

        /// <summary>
        /// Downloads into a temporary file, moves it into place, then restores the remote
        /// timestamps. File-system errors become UnrecoverableError so they are not retried.
        /// </summary>
        private bool DoDownload(Change change, CancellationToken token)
        {
            Log.Main.Info("Download : " + change.File.FullPath + " => " + change.File.LocalPath + " (size: " + change.File.Size + ")");
            // CheckLocalPathCorrectness may queue a conflict rename and throw UnrecoverableError
            // itself. A false result means the name cannot be used locally.
            if (!CheckLocalPathCorrectness(change.File))
                throw new UnrecoverableError("incorrect file name");
            
            try
            {
                var parent = Path.GetDirectoryName(change.File.LocalPath);
                // Creates a missing parent directory so a file whose folder is gone still lands at
                // its path.
                if (!Directory.Exists(parent))
                {
                    Log.Main.Warn("Parent directory does not exist for {0}, create it (probably an orphan file).", parent);
                    Directory.CreateDirectory(parent);
                }
                // The stream writes to a temporary file, so a failed or cancelled Get never leaves
                // a partial file at the final path.
                using (var f = new TempFile(change.File.LocalPath))
                {
                    IDictionary<string, string> metadata = _webservice.Get(f.Stream, change.File, token, change);
                    f.MoveToDestination();
                    var fileInfo = new FileInfo(f.FinalName);
                    string dateString;
                    DateTime date;
                    // Only a value in the exact "s" invariant pattern is applied. A missing key or
                    // another format leaves the file system's own date and logs a warning.
                    if (metadata.TryGetValue("hubiclocalcreationdate", out dateString) &&
                        DateTime.TryParseExact(dateString, "s", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    {
                        fileInfo.CreationTimeUtc = date;
                    }
                    else
                    {
                        Log.Main.Warn("Cannot set creation date for {0} (data missing or bad format).", IStorableObjectUtility.GetFullPath(change.File));
                    }
                    if (metadata.TryGetValue("hubiclocallastmodified", out dateString) &&
                        DateTime.TryParseExact(dateString, "s", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    {
                        fileInfo.LastWriteTimeUtc = date;
                    }
                    else
                    {
                        Log.Main.Warn("Cannot set modification date for {0} (data missing or bad format).", IStorableObjectUtility.GetFullPath(change.File));
                    }
                    // Refreshes the record from disk and stores it, skipped for virtual or
                    // cancelled changes.
                    if (!change.IsVirtual && !token.IsCancellationRequested)
                    {
                        change.File.Update();
                        Model.Instance.DBHandler.Update(change.File);
                    }
                }
            }
            catch (DirectoryNotFoundException ex)
            {
                // Each file-system exception here becomes UnrecoverableError with the path, which
                // stops ProcessChange from retrying.
                throw new UnrecoverableError("path not found: " + change.File.LocalPath, ex.Message, ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new UnrecoverableError("process does not have acess to " + change.File.LocalPath, ex.Message, ex);
            } 
            catch (PathTooLongException ex)
            {
                throw new UnrecoverableError("path is too long: " + change.File.LocalPath, ex.Message, ex);
            }
            return true;
        }

        /// <summary>
        /// Returns false when the local directory no longer exists. ProcessChange then retries up
        /// to 5 times, 5 seconds apart, before blacklisting the path.
        /// </summary>
        private bool DoRemoteMkdir(Change change, CancellationToken token)
        {
            if (Directory.Exists(change.File.LocalPath))
            {
                Log.Main.Info("Remote mkdir : " + change.File.FullPath + " (for " + change.File.LocalPath + ")");
                _webservice.Mkdir(change.File, token);
                if (!change.IsVirtual && !token.IsCancellationRequested)
                {
                    change.File.LastUploadDate = DateTime.UtcNow;
                    // Directories get a new record with Insert, while uploads update an existing
                    // one.
                    Model.Instance.DBHandler.Insert(change.File);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Validates the name before creating the directory. CreateDirectory also succeeds when the
        /// directory already exists.
        /// </summary>
        private bool DoLocalMkdir(Change change, CancellationToken token)
        {
            Log.Main.Info("Local mkdir : " + change.File.LocalPath + " (for " + change.File.FullPath + ")");
            if (!CheckLocalPathCorrectness(change.File))
                throw new UnrecoverableError("incorrect file name");
            
            Directory.CreateDirectory(change.File.LocalPath);

            if (!change.IsVirtual && !token.IsCancellationRequested)
                Model.Instance.DBHandler.Insert(change.File);

            return true;
        }

        /// <summary>
        /// The record is deleted only after the remote delete returns without throwing, and only
        /// for non-virtual, non-cancelled changes.
        /// </summary>
        private bool DoRemoteDelete(Change change, CancellationToken token)
        {
            Log.Main.Info("Remote delete : " + change.File.FullPath + "(for " + change.File.LocalPath + ", size: " + change.File.Size + ")");
            _webservice.Delete(change.File, token);

            if (!change.IsVirtual && !token.IsCancellationRequested)
                Model.Instance.DBHandler.Delete(change.File);
            
            return true;
        }

        /// <summary>
        /// Removes a file or an empty directory, whichever exists at the path. If neither exists,
        /// only the record is cleaned up.
        /// </summary>
        private bool DoLocalDelete(Change change, CancellationToken token)
        {
            Log.Main.Info("Local delete : " + change.File.LocalPath + " (for " + change.File.FullPath + ", size: " + change.File.Size + ")");
            var local = change.File.LocalPath;
            if (System.IO.File.Exists(local))
                System.IO.File.Delete(local);
            else if (Directory.Exists(local))
            {
                try
                {
                    // The false argument makes the delete non-recursive, so a directory that still
                    // holds entries is never wiped.
                    Directory.Delete(local, false);
                }
                catch (IOException) // Directory is not empty, should not occurs, but handle it just in case not empty dir is reported deleted.
                {
                    // When the directory still has entries, its delete is turned into a new
                    // synchronization request and counts as success. If it is empty, the error is
                    // rethrown and the attempt is retried.
                    if (PlatformManager.Instance.EnumerateDirectory(local).Any())
                    {
                        Log.Main.Info("Cannot delete {0} because it is not empty. Re-sync it.", change.File.LocalPath);
                        Model.Instance.ApiProxy.QueueSynchronization(change.File, 5000);
                    }
                    else
                        throw;
                }
            }

            // IsSaved stops a delete of a record that was never stored.
            if (!change.IsVirtual && !token.IsCancellationRequested && change.File.IsSaved)
                Model.Instance.DBHandler.Delete(change.File);
            
            return true;
        }

        /// <summary>
        /// Moves the remote object. The local side must already hold the renamed file, unless the
        /// change is virtual, and the database record is then swapped for one at the new path.
        /// </summary>
        private bool DoRemoteRename(Change change, CancellationToken token)
        {
            Log.Main.Info("Remote rename : " + change.File.FullPath + " => {" + change.RenamedContainer.SyncName + "}/" + change.RenamedFilePath + " (for " + change.File.LocalPath + " => " + change.RenamedLocalPath + ")");

            var renamedFileInfo = new FileInfo(change.RenamedLocalPath);
            if (!change.IsVirtual && !renamedFileInfo.Exists)
                throw new UnrecoverableError("Local file does not exists.");

            try
            {
                _webservice.Move(change.File, change.RenamedObject, token);
            }
            catch (StorageError error)
            {
                // A missing remote source cannot succeed on retry, so it becomes
                // UnrecoverableError. Other storage errors are rethrown and retried by
                // ProcessChange.
                if (error == StorageError.FileNotFound)
                    throw new UnrecoverableError(error);
                else
                    throw;
            }

            if (!change.IsVirtual && !token.IsCancellationRequested)
            {
                if (change.File.IsSaved)
                {
                    Model.Instance.DBHandler.Delete(change.File);
                }
                // The new record takes the local last-write time of the renamed file, plus the
                // size, hash and folder flag of the source record.
                var newFile = new File(change.RenamedFilePath, change.RenamedContainer, renamedFileInfo.LastWriteTimeUtc, change.File.Size, change.File.Hash, change.File.Folder);
                newFile.LastUploadDate = DateTime.UtcNow;
                Model.Instance.DBHandler.Insert(newFile);
            }

            return true;
        }

        /// <summary>
        /// Moves the local file to match a remote rename, after checking the target name through a
        /// temporary File built from the renamed path.
        /// </summary>
        private bool DoLocalRename(Change change, CancellationToken token)
        {
            Log.Main.Info("Local rename : " + change.File.LocalPath + " => " + change.RenamedLocalPath + " (for " + change.File.FullPath + " => {" + change.RenamedContainer.SyncName + "}/" + change.RenamedFilePath + ")");
            if (!CheckLocalPathCorrectness(new File(change.RenamedFilePath, change.RenamedContainer, DateTime.MinValue, change.File.Size, null, change.File.Folder)))
                throw new UnrecoverableError("incorrect file name");

            // The target is the renamed container's local root joined with the renamed local path.
            System.IO.File.Move(change.File.LocalPath, RootPathController.Combine(change.RenamedContainer.LocalPath, change.RenamedLocalPath));

            if (!change.IsVirtual && !token.IsCancellationRequested)
            {
                if (change.File.IsSaved)
                {
                    Model.Instance.DBHandler.Delete(change.File);
                }
                // Copies the old record, points it at the new container and path, and clears the
                // copied Id before inserting it as a new record.
                var savedFile = new File();
                savedFile.CopyFrom(change.File, false);
                savedFile.Update(change.RenamedContainer, change.RenamedFilePath);
                savedFile.Id = null;
                savedFile.LastUploadDate = DateTime.UtcNow;
                Model.Instance.DBHandler.Insert(savedFile);
            }
            return true;
        }

        /// <summary>
        /// Copies the remote object like DoRemoteRename but keeps the source record. It sends the
        /// local dates of the copy as metadata.
        /// </summary>
        private bool DoRemoteCopy(Change change, CancellationToken token)
        {
            Log.Main.Info("Remote copy: " + change.File.FullPath + " => {" + change.RenamedContainer.SyncName + "}/" + change.RenamedFilePath + " (for " + change.File.LocalPath + " => " + change.RenamedLocalPath + ")");

            var renamedFileInfo = new FileInfo(change.RenamedLocalPath);
            if (!change.IsVirtual && !renamedFileInfo.Exists)
                throw new UnrecoverableError("Local file does not exists.");

            try
            {
                _webservice.Copy(change.File, change.RenamedObject, token, new Dictionary<string, string>
                {
                    { "hubiclocalcreationdate", renamedFileInfo.CreationTimeUtc.ToString("s") },
                    { "hubiclocallastmodified", renamedFileInfo.LastWriteTimeUtc.ToString("s") }
                });
            }
            catch (StorageError error)
            {
                if (error == StorageError.FileNotFound)
                    throw new UnrecoverableError(error);
                else
                    throw;
            }
            // Only the destination gets a new record, because the source still exists after a
            // copy.
            if (!change.IsVirtual && !token.IsCancellationRequested)
            {
                var newFile = new File(change.RenamedFilePath, change.RenamedContainer, renamedFileInfo.LastWriteTimeUtc, change.File.Size, change.File.Hash, change.File.Folder);
                newFile.LastUploadDate = DateTime.UtcNow;
                Model.Instance.DBHandler.Insert(newFile);
            }

            return true;
        }

        /// <summary>
        /// Copies the local file, then applies the dates stored on the remote copy when the remote
        /// object exists. Exists fills the metadata dictionary.
        /// </summary>
        private bool DoLocalCopy(Change change, CancellationToken token)
        {
            Log.Main.Info("Local copy: " + change.File.LocalPath + " => " + change.RenamedLocalPath + " (for " + change.File.FullPath + " => {" + change.RenamedContainer.SyncName + "}/" + change.RenamedFilePath + ")");
            if (!CheckLocalPathCorrectness(new File(change.RenamedFilePath, change.RenamedContainer, DateTime.MinValue, change.File.Size, null, change.File.Folder)))
                throw new UnrecoverableError("incorrect file name");

            System.IO.File.Copy(change.File.LocalPath, RootPathController.Combine(change.RenamedContainer.LocalPath, change.RenamedLocalPath));
            var metadata = new Dictionary<string, string>();
            if (_webservice.Exists(change.RenamedObject, token, metadata) != null)
            {
                string dateString;
                DateTime date;
                var fileInfo = new FileInfo(change.RenamedLocalPath);
                // Unlike DoDownload, these dates are read with culture-dependent TryParse, and an
                // unreadable value is skipped without logging.
                if (metadata.TryGetValue("hubiclocalcreationdate", out dateString) && DateTime.TryParse(dateString, out date))
                {
                    fileInfo.CreationTimeUtc = date;
                }
                if (metadata.TryGetValue("hubiclocallastmodified", out dateString) && DateTime.TryParse(dateString, out date))
                {
                    fileInfo.LastWriteTimeUtc = date;
                }
            }
            if (!change.IsVirtual && !token.IsCancellationRequested)
            {
                // Reuses the container's existing record for the target path if one exists,
                // otherwise starts a new one, and gives it the source hash.
                var newFile = change.RenamedContainer.GetFile(change.RenamedFilePath) ?? new File();
                newFile.Update(change.RenamedContainer, change.RenamedFilePath);
                newFile.Hash = change.File.Hash;
                Model.Instance.DBHandler.Update(newFile);
            }

            return true;
        }

        /// <summary>
        /// Builds each thumbnail in a temporary file and uploads it next to the original. It stops
        /// at the first thumbnail that fails and returns that result.
        /// </summary>
        private bool DoGenerateThumbs(Change change, CancellationToken token)
        {
            Log.Main.Info("Generate thumbnails : " + change.File.RelativePath + " (for " + change.File.LocalPath + ")");
            var success = true;
            var originalPath = change.File.LocalPath;
            // Index i is cast to ThumbnailKind, so the order of the returned paths must match the
            // order of the enum values.
            var thumbPaths = ThumbnailUtils.ThumbnailPaths(change.File.RelativePath);
            for (int i = 0; success && i < thumbPaths.Count; ++i)
            {
                // Cancellation is checked between thumbnails and ends the loop with
                // OperationCanceledException.
                token.ThrowIfCancellationRequested();
                var tmpThumbnailPath = System.IO.Path.GetTempFileName();
                try
                {
                    success = ThumbnailUtils.GenerateThumb(originalPath, tmpThumbnailPath,
                        (ThumbnailUtils.ThumbnailKind)i);
                    if (success)
                    {
                        var fileInfo = new FileInfo(tmpThumbnailPath);
                        IStorableObject desc;
                        using (var fileStream = fileInfo.OpenRead())
                        {
                            desc = new StorableObjectDescriptor(change.File.Container, thumbPaths[i], false,
                                _webservice.ComputeHash(null, fileStream, token), fileInfo.Length);
                            fileStream.Seek(0, SeekOrigin.Begin);
                            _webservice.Put(fileStream, desc, token);
                        }
                    }
                }
                finally
                {
                    // Runs whether or not generation or upload succeeded, so no temporary file is
                    // left behind.
                    System.IO.File.Delete(tmpThumbnailPath);
                }
            }
            return success;
        }

        #endregion

        #region End of processing

        /// <summary>
        /// Processes a change
        /// </summary>
        /// <param name="args">A tuple where the first item is the change and the second item is a cancellation token</param>
        /// <returns>True if changes is correctly processed, false otherwise.</returns>
        public bool ProcessChange(Tuple<Change, CancellationToken> args)
        {
            // Runs in a pool task. It tags containers, applies the quota rule, then runs the
            // handler with retries, and returns false only when every attempt failed.
            var c = args.Item1;
            var token = args.Item2;
            var retryCount = 5;
            // The lock serialises access to _syncedDirs, so each container gets
            // SetSynchronizationTag only on its first change of the round. A failure here is
            // logged and the change still runs.
            lock (_syncedDirs)
            {
                try
                {
                    if (_syncedDirs.Add(c.File.Container))
                        c.File.Container.SetSynchronizationTag(token);
                    if (c.RenamedContainer != null && _syncedDirs.Add(c.RenamedContainer))
                        c.RenamedContainer.SetSynchronizationTag(token);
                }
                catch (Exception ex)
                {
                    if (ex == StorageError.QuotaExceeded)
                    {
                        _exceedsQuota = true;
                        Log.Main.Warn("Quota has exceeded. Synchronization may not be complete.");
                    }
                    else
                        Log.Main.Error("Failed to set synchronization tag: {0}", ex);
                }
            }
            // While the quota is exceeded, actions that write to the remote side throw
            // QuotaExceeded. EndTask then counts them toward the quota event.
            if (_exceedsQuota)
            {
                // Skip upload operations if quota is exceeded
                if (c.Action == Change.ActionType.Upload || c.Action == Change.ActionType.RemoteRename || c.Action == Change.ActionType.RemoteCopy || c.Action == Change.ActionType.RemoteMkdir || c.Action == Change.ActionType.GenerateThumbs)
                {
                    Log.Main.Info("Skip {0} for {1} because quota is exceeded.", c.Action, c.File.LocalPath);
                    throw StorageError.QuotaExceeded;
                }
            }
            // A change already marked Done is reported as success without running its handler.
            if (c.Status == Change.ChangeStatus.Done)
            {
                Log.Main.Debug("Skip change {0} on {1} because it is marked as {2}.", c.Action, c.File.FullPath, c.Status);
                return true;
            }

            Model.Instance.RaiseSynchronizationStatusEvent(this, new SynchonizationStatusEventArgs(SynchonizationStatusEventArgs.eStatus.SynchronizationItemStart, c.File, 0, null));
            Func<Change, CancellationToken, bool> handler;
            var r = true;
            // Up to 5 attempts. Each failed attempt is reported to the progress manager and
            // followed by a 5-second sleep, so all 5 failing costs about 25 seconds.
            while (retryCount > 0)
            {
                token.ThrowIfCancellationRequested();
                // An action with no handler leaves the loop with r still true, so the change
                // counts as processed.
                if (!_handleChangeTable.TryGetValue(c.Action, out handler))
                {
                    Log.Main.Error("Unknown action {0} on {1}. Action dropped.", c.Action, c.File.FullPath);
                    break;
                }
                try
                {
                    r = handler(c, token);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so the task ends as cancelled instead of being
                    // retried.
                    throw;
                }
                catch (UnrecoverableError ex)
                {
                    Log.Main.Warn("Got unrecoverable error while processing {0} on {1}: {2}", c.Action, c.File.FullPath, ex);
                    // Setting the counter to 0 ends the loop after this pass, skipping the sleep
                    // and any further attempts.
                    retryCount = 0; // break the loop
                    r = false;
                }
                catch (SysatiaException ex)
                {
                    if (ex == StorageError.QuotaExceeded)
                    {
                        Log.Main.Info("Cannot {0} {1} because quota is exceeded.", c.Action, c.File.FullPath);
                        // Quota errors are rethrown at once instead of retried. EndTask records
                        // them from the task's exception.
                        throw;
                    }
                    Log.Main.Warn("Got exception while processing {0} on {1}: {2}", c.Action, c.File.FullPath, ex);
                    r = false;
                }
                catch (Exception ex)
                {
                    Log.Main.Error("Got unknown exception while processing {0} on {1}: {2}", c.Action, c.File.FullPath, ex);
                    r = false;
                }
                if (r)
                {
                    // On success the status of the renamed object is cleared when there is one,
                    // otherwise that of the source.
                    Model.Instance.DirtyObjects.ClearStatus(c.RenamedObject ?? c.File);
                    if (_progressManager != null)
                        _progressManager.OperationCompleted(c);
                    break;
                }
                _progressManager.OperationFailed(c);

                if (retryCount > 0)
                {
                    Thread.Sleep(new TimeSpan(0, 0, 5));
                    --retryCount;
                }
            }
            // The path keeps its first failure time, so repeated failures do not extend its
            // 30-minute stay in the blacklist.
            if (!r && !_blackList.ContainsKey(c.File.LocalPath))
                _blackList[c.File.LocalPath] = DateTime.Now;
            Model.Instance.RaiseSynchronizationStatusEvent(this, new SynchonizationStatusEventArgs(SynchonizationStatusEventArgs.eStatus.SynchronizationItemEnd, c.File, 0, null));
            return r;
        }

        /// <summary>
        /// Dispatch change in operation pool.
        /// </summary>
        /// <returns>True if there are still tasks running.</returns>
        private bool DispatchChanges()
        {
            // Each pool's max is its size minus one because DispatchInPool adds a task while Count
            // <= max. With size 5, tasks are added at counts 0 through 4, so up to 5 run.
            var r1 = DispatchInPool(_largeOperationPool, LARGE_POOL_SIZE - 1, Change.ActionType.Upload | Change.ActionType.Download);
            // The second mask is the complement of Upload|Download, so the two pools request
            // disjoint action kinds.
            var r2 = DispatchInPool(_miscOperationPool, MISC_POOL_SIZE - 1, ~Change.ActionType.Upload & ~Change.ActionType.Download);

            // True when either pool started a task during this call, which makes Run ask again.
            return r1 || r2;
        }

        /// <summary>
        /// Starts at most one task per call, and only when the pool has room and the buffer has a
        /// change of the given kinds.
        /// </summary>
        private bool DispatchInPool(Dictionary<Task<bool>, Change> pool, uint max, Change.ActionType changeKinds)
        {
            lock (pool)
            {
                if (pool.Count <= max)
                {
                    var c = _buffer.GetNextChange(changeKinds);
                    if (c == null)
                        return false;

                    CancellationToken token = Model.Instance.ActivityCancelToken;
                    // The activity token is passed both as ProcessChange's argument and to
                    // StartNew, so a task cancelled before it starts never runs ProcessChange.
                    var t = Task<bool>.Factory.StartNew(obj => ProcessChange(obj as Tuple<Change, CancellationToken>), new Tuple<Change, CancellationToken>(c, token), token);
                    pool[t] = c;
                    // The continuation is attached after the task is stored, and EndTask takes the
                    // same pool lock, so it always finds the task in its pool.
                    t.ContinueWith(EndTask);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds which pool owns the finished task. Anything not in the large pool is taken to be
        /// in the misc pool.
        /// </summary>
        private void EndTask(Task<bool> t)
        {
            bool large;
            lock (_largeOperationPool)
                large = _largeOperationPool.ContainsKey(t);
            if(large)
                EndTask(t, _largeOperationPool);
            else
                EndTask(t, _miscOperationPool);
        }

        private void EndTask(Task<bool> t, Dictionary<Task<bool>, Change> pool)
        {
            lock (pool)
            {
                Change c = pool[t];
                // IsFaulted and IsCanceled are tested before Result, so Result is read only from a
                // task that completed normally.
                if (t.IsFaulted || t.IsCanceled || !t.Result)
                {
                    c.Failed();
                    if (t.Exception != null)
                    {
                        // Returning true for every inner exception marks them all handled. Quota
                        // errors are counted, cancellations are silent and anything else is
                        // logged.
                        t.Exception.Handle(e =>
                        {
                            if (e == StorageError.QuotaExceeded)
                            {
                                _exceedsQuota = true;
                                _opsFailedDueToQuota++;
                            }
                            else if (!(e is OperationCanceledException))
                                Log.Main.Error("Unhandled consumer task exception: {0}", e);
                            return true;
                        });
                    }
                }
                else
                    c.Done();
                Log.Main.Debug("Finished {0} on {1} wth status {2}", c.Action, c.File.RelativePath, c.Status);
                // Removing and disposing the task frees its slot, and setting the event wakes Run
                // to fill it.
                pool.Remove(t);
                t.Dispose();
                _taskDoneEvent.Set();
            }
        }

        /// <summary>
        /// Ends a round: clears per-round sets and progress and raises the end events. Setting the
        /// shared event lets the producer continue.
        /// </summary>
        private void EndSynchronization()
        {
            _syncedDirs.Clear();
            _conflictingNames.Clear();
            _progressManager.Clear();
            Log.Main.Info("Finished processing changes.");
            // The quota event fires only when the flag is set and at least one task actually
            // failed because of the quota.
            if (_exceedsQuota && _opsFailedDueToQuota > 0)
                Model.Instance.RaiseSynchronizationStatusEvent(this, new SynchonizationStatusEventArgs(SynchonizationStatusEventArgs.eStatus.QuotaExceeded, null, 0, null));
            Model.Instance.RaiseSynchronizationStatusEvent(this, new SynchonizationStatusEventArgs(SynchonizationStatusEventArgs.eStatus.SynchronizationEnd, null, 0, null));
            _exceedsQuota = false;
            _opsFailedDueToQuota = 0;
            _prodConsMutex.Set();
            GC.Collect();
        }

        /// <summary>
        /// Removes entries older than 30 minutes. The keys are copied to a list first so the
        /// dictionary is not changed while it is being enumerated.
        /// </summary>
        private void RefreshBlacklist()
        {
            var dateLimitValidity = new TimeSpan(0, 30, 0); // 30 minutes
            var blacklistOutdatedItems = _blackList.Where(x => DateTime.Now - x.Value > dateLimitValidity).ToList();
            foreach (var item in blacklistOutdatedItems)
            {
                _blackList.Remove(item.Key);
            }
        }
        #endregion

        /// <summary>
        /// Keeps the name's last element as it stands and lets ResolveConflict find a free variant
        /// of it.
        /// </summary>
        private void ResolveCaseConflict(File f)
        {
            var splittedPath = RootPathController.SplitLastElement(f.RelativePath);
            var lastElement = splittedPath.Item2;

            ResolveConflict(f, lastElement, ConflictEventArgs.ConflictKind.CaseConflict, Translations.CONFLICT_KIND_CASE);
        }

        private void ResolveIllegalName(File f)
        {
            var splittedPath = RootPathController.SplitLastElement(f.RelativePath);
            var lastElement = splittedPath.Item2;
            // If the last element has no invalid character, the bad name is in a parent directory.
            // This is only logged, and CheckLocalPathCorrectness then returns false.
            if (!_illegalCharacters.IsMatch(lastElement))
            {
                Log.Main.Warn("Got a illegal name conflict in a parent of {0}, skip it.", f.LocalPath);
                return;
            }

            // Each run of invalid characters becomes one underscore, so a, two invalid characters,
            // then b gives a_b.
            var filename = _illegalCharacters.Replace(lastElement, "_");
            ResolveConflict(f, filename, ConflictEventArgs.ConflictKind.NameConflict, Translations.CONFLICT_KIND_NAME);
        }

        /// <summary>
        /// Picks a free name, claims it, queues a remote rename of the object and throws
        /// UnrecoverableError. The current operation therefore stops, and the rename fixes the
        /// name.
        /// </summary>
        private void ResolveConflict(File f, string resolvedFileName, ConflictEventArgs.ConflictKind conflictKind, string conflictPrefix)
        {
            var splittedPath = RootPathController.SplitLastElement(f.RelativePath);
            var relativeDirName = splittedPath.Item1;
            var dirName = Path.Combine(f.Container.LocalPath, relativeDirName);

            // A candidate is free only if no local file or directory has that name, it is not
            // claimed in this round and the remote side reports no object there.
            var resolvedName = Telmeria.Sysatia.Sync.Miscellaneous.PathUtils.FindConflictingName(conflictPrefix, resolvedFileName, f.Folder, n =>
            {
                var newDesc = new StorableObjectDescriptor(f.IContainer, RootPathController.Combine(relativeDirName, n), false);
                return !System.IO.File.Exists(Path.Combine(dirName, n)) &&
                       !Directory.Exists(Path.Combine(dirName, n)) &&
                       !_conflictingNames.Contains(IStorableObjectUtility.GetFullPath(newDesc)) &&
                       _webservice.Exists(newDesc, CancellationToken.None, null) == null;
            });

            var newRelativePath = RootPathController.Combine(relativeDirName, resolvedName);
            Log.Main.Info("Got a naming conflict on {0} => rename it remotely to {1}", f.FullPath, newRelativePath);
            _conflictingNames.Add(IStorableObjectUtility.GetFullPath(new StorableObjectDescriptor(f.IContainer, newRelativePath, false)));
            var change = new Change(f, Change.ActionType.RemoteRename, newRelativePath, f.Container, true);
            EventHandler finishHandler = null;
            // The handler removes itself once the rename is Done or Failed, so the conflict event
            // fires at most once per rename.
            finishHandler = (sender, e) =>
                            {
                                if (change.Status == Change.ChangeStatus.Done || change.Status == Change.ChangeStatus.Failed)
                                {
                                    change.StatusChanged -= finishHandler;
                                    Model.Instance.RaiseConflictEvent(this,
                                        new ConflictEventArgs(conflictKind, f,
                                                              new StorableObjectDescriptor(f.Container, newRelativePath, f.Folder)));

                                }
                            };
            change.StatusChanged += finishHandler;
            _buffer.Put(change);
            // Always throws, so callers of ResolveCaseConflict and ResolveIllegalName never return
            // normally through this path.
            throw new UnrecoverableError(conflictKind.ToString());
        }

        /// <summary>
        /// Returns true when the local path can be used as it is. It returns false for a conflict
        /// in a parent directory or for an access or length error, and it throws UnrecoverableError
        /// after queueing a conflict rename.
        /// </summary>
        private bool CheckLocalPathCorrectness(File f)
        {
            // Locks the instance because concurrent pool tasks share _conflictingNames, a plain
            // HashSet.
            lock (this)
            {
                var localPath = f.LocalPath;
                try
                {
                    // can throw
                    FileSystemInfo fileInfo;
                    if (f.Folder)
                        fileInfo = new DirectoryInfo(localPath);
                    else
                        fileInfo = new FileInfo(localPath);
                    

                    // case : deleted file
                    if (!fileInfo.Exists && !_conflictingNames.Contains(IStorableObjectUtility.GetFullPath(f)))
                    {
                        // A missing path is accepted once and its remote path is claimed. A second
                        // check of the same missing path goes on to the physical-path comparison.
                        _conflictingNames.Add(IStorableObjectUtility.GetFullPath(f));
                        return true;
                    }

                    // An equal physical path means the case on disk matches the requested case
                    // exactly.
                    var physicalPath = PlatformManager.Instance.GetPhysicalPath(fileInfo.FullName);
                    // test case: filesystem is case sensitive.
                    if (physicalPath == fileInfo.FullName)
                        return true;
                    // case: name match exactly on windows
                    if (Path.GetFileName(physicalPath) == fileInfo.Name)
                    {
                        Log.Main.Warn("Got a case conflict in a parent of {0}, skip it.", localPath);
                        return false;
                    }
                    // case: name does not match exactly on windows
                    ResolveCaseConflict(f);
                }
                catch (ArgumentException)
                {
                    // Invalid characters in the path make FileInfo or DirectoryInfo throw here,
                    // and the name is then fixed by a remote rename.
                    ResolveIllegalName(f);
                }
                catch (NotSupportedException)
                {
                    ResolveIllegalName(f);
                }
                catch (PathTooLongException)
                {
                    Log.Main.Warn("Cannot create {0} locally, path is too long", localPath);
                    // A path too long for the local file system is reported as a conflict and then
                    // returns false.
                    Model.Instance.RaiseConflictEvent(this, new ConflictEventArgs(ConflictEventArgs.ConflictKind.TooLongName, f));
                }
                catch (System.Security.SecurityException ex)
                {
                    Log.Main.Warn("Cannot access to {0}: {1}", localPath, ex);
                }
                catch (UnauthorizedAccessException ex)
                {
                    Log.Main.Warn("Cannot access to {0}: {1}", localPath, ex);
                }
                catch (UnrecoverableError)
                {
                    // Rethrown so the UnrecoverableError from the conflict resolvers reaches the
                    // handler and then ProcessChange.
                    throw;
                }
                catch (Exception ex)
                {
                    Log.Main.Error("Got unknown exception for {0}: {1}", localPath, ex);
                }
                return false;
            }
        }

    }
}
