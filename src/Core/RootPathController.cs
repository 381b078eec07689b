/*
 * Keeps the in-memory registry of synchronized folders, keyed by container name, and maps local
 * paths to the folder that holds them. At startup, InitializeSynchronizedDirs loads or builds the
 * "default" folder. CreateNewSynchronizedDir registers new folders locally, remotely and in the
 * database. Every path goes through NormalizedPath so that comparisons use forward slashes and
 * have no trailing slash. Changes are announced through SynchronizedDirChanged, and the controller
 * also listens to that event itself so that a Removed event drops the entry from the registry.
 */
using Telmeria.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Telmeria.Sysatia.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Sysatia.Interface;
using System.Diagnostics;
using Telmeria.Sysatia.Sync.Miscellaneous;
using PetaPoco;
using Telmeria.Sysatia.Cloud;
using System.Threading;
using Telmeria.Sysatia.Sync.Library.Interface;

namespace Telmeria.Sysatia.Sync
{
    /// <summary>
    /// In charge of keeping and querying the known synchronized folder.
    /// </summary>
    public class RootPathController : IStopable
    {
        /// <summary>
        /// Matches runs of two or more slashes, which NormalizedPath collapses into one.
        /// </summary>
        private static Regex _multipleSlash = new Regex("//+");
        public class NestedSyncException : Exception
        {
            public NestedSyncException(string path) : base(path)
            {

            }
        }

        public class SynchronizationDirNotFoundException : Exception
        {
            public SynchronizationDirNotFoundException(string name)
                : base(name)
            {

            }
        }

        public class SysatiaFileNotFoundException : Exception
        {
            public SysatiaFileNotFoundException(string absPath)
                : base(absPath)
            {

            }
        }


        /// <summary>
        /// Event raised when something has changed in the synchronized dirs.
        /// </summary>
        public event EventHandler<SynchronizedDirChangedEventArgs> SynchronizedDirChanged;
        /// <summary>
        /// Shared by all methods and used as the lock object for every access that takes a lock.
        /// </summary>
        private Dictionary<string, SynchronizedDir> _SynchronizedDirs { get; set; }
        public IEnumerable<SynchronizedDir> SynchronizedDirs { get { return _SynchronizedDirs.Values; } }
        public bool HasMultipleContaniers { get; private set; }

        public RootPathController()
        {
            _SynchronizedDirs = new Dictionary<string, SynchronizedDir>();
            // Subscribing here, before any outside handler, means a Removed event from
            // SynchronizedDir.DeleteSynchronization takes the folder out of the registry.
            SynchronizedDirChanged += HandleSynchronizedDirChanged;
        }

        #region Public API
        /// <summary>
        /// Events are raised only for folders already registered under their name, so a
        /// SynchronizedDir whose constructor sets properties before it is added produces no Changed
        /// events. The lock is released before handlers run.
        /// </summary>
        internal virtual void RaiseSynchronizedDirChangedEvent(SynchronizedDir sync, SynchronizedDirChangedEventArgs.EventKind kind, string field = null)
        {
            lock (_SynchronizedDirs)
            {
                if (!_SynchronizedDirs.ContainsKey(sync.Name))
                    return;
            }
            if (SynchronizedDirChanged != null)
                SynchronizedDirChanged(this, new SynchronizedDirChangedEventArgs(sync, kind, field));
        }

        public void Start()
        {
        }

        /// <summary>
        /// Initialize the various sync dir managed. Called at startup only.
        /// </summary>
        internal Tuple<IList<SynchronizedDir>, IList<SynchronizedDir>, IList<SynchronizedDir>> InitializeSynchronizedDirs(CancellationToken token)
        {
            HasMultipleContaniers = false;
            // Only the remote container named "default" is looked up. If the account has none, the
            // method throws instead of registering anything.
            var defaultCont = Model.Instance.CurrentAccount.Containers(token).FirstOrDefault(c => c.Name == "default");
            if (defaultCont != null)
            {
                SynchronizedDir sync = Model.Instance.DBHandler.SelectOne<SynchronizedDir>(Sql.Builder.Where(
                        "SyncName = @0", "default"));
                // A row already stored in the database wins. Otherwise the folder is rebuilt from
                // the remote container's metadata and saved.
                AddSynchronizedDir(sync ?? FromRemoteContainer(defaultCont,token));
            }
            else
                throw new InvalidOperationException(string.Format("no container named {0} found on remote account.", "default"));

            // The result is always three empty arrays, whatever was registered.
            return new Tuple<IList<SynchronizedDir>, IList<SynchronizedDir>, IList<SynchronizedDir>>(new SynchronizedDir[0], new SynchronizedDir[0], new SynchronizedDir[0]);
        }


        public void Stop()
        {
            // Entries are dropped without raising Removed events.
            lock (_SynchronizedDirs)
                _SynchronizedDirs.Clear();
        }
        #endregion

        private void HandleSynchronizedDirChanged(object sender, SynchronizedDirChangedEventArgs e)
        {
            switch (e.Kind)
            {
                case SynchronizedDirChangedEventArgs.EventKind.Removed:
                    lock (_SynchronizedDirs)
                        _SynchronizedDirs.Remove(e.Sync.Name);
                    break;
            }
        }


        /// <summary>
        /// Sanity check to not allow context item (file or dir) to be synchronized inside another synchronized dir.
        /// </summary>
        public bool CanBeSynchronized(string absPath, SynchronizedDir exclude = null)
        {
            absPath = NormalizedPath(absPath);
            lock (_SynchronizedDirs)
            {
                if (_SynchronizedDirs.Values.Any(
                    sync => !string.IsNullOrEmpty(sync.LocalPath) && sync != exclude &&
                        ((absPath + '/').StartsWith(NormalizedPath(sync.LocalPath) + '/') || NormalizedPath(sync.LocalPath).StartsWith(absPath + '/'))))
                    return false;
            }
            return true;
        }

        private void AddSynchronizedDir(SynchronizedDir sync)
        {
            // Used at startup. It also raises Added, which CreateNewSynchronizedDir does inline.
            Log.Main.Debug("Add synchronization dir {0} => {1} ({2})", sync.SyncName, sync.LocalPath, sync.IsActive ? "enabled" : "disabled");
            lock (_SynchronizedDirs)
            {
                _SynchronizedDirs[sync.Name] = sync;
            }
            RaiseSynchronizedDirChangedEvent(sync, SynchronizedDirChangedEventArgs.EventKind.Added);
        }



        private SynchronizedDir FromRemoteContainer(IContainer cont, CancellationToken token)
        {
            // The local path comes from the container's "sysatia-syncfolder-localpath" metadata
            // with environment variables expanded. If that key is missing, the path is the empty
            // string, which path lookups skip.
            var metadata = Model.Instance.CurrentAccount.Metadata(cont, token, true);
            string localPath = PathUtils.MatchEnvironmentVars(metadata.GetDefault("sysatia-syncfolder-localpath", string.Empty));
            // Folders rebuilt from remote data always start inactive.
            var sync = new SynchronizedDir(cont.Name, localPath, false);
            sync.Save();
            return sync;
        }

        /// <summary>
        /// Really create a new sync dir with a name and a path. Create a container on remote side The sync dir can be stopped or active.
        /// </summary>
        /// <param name="syncName">container name</param>
        /// <param name="absPath">absolute local path</param>
        /// <param name="active">true if the synchronization must start right now.</param>
        /// <returns>the synchronized dir</returns>
        public SynchronizedDir CreateNewSynchronizedDir(string syncName, string absPath, bool active = false)
        {
            absPath = NormalizedPath(absPath);
            Log.Main.Info("Create new synchronized dir {0} in {1}.", syncName, absPath);
            // The nesting check runs before anything is created locally or remotely, so a rejected
            // path leaves no trace.
            if (!CanBeSynchronized(absPath))
                throw new NestedSyncException(absPath);
            // The local directory is created only for an active folder. If creation fails, the
            // folder is registered as inactive instead of failing the whole call.
            if (active && !string.IsNullOrWhiteSpace(absPath) && !Directory.Exists(absPath))
            {
                try
                {
                    Directory.CreateDirectory(absPath);
                }
                catch (Exception ex)
                {
                    Log.Main.Warn("Cannot create local path \"{0}\" for synchronization {1}: {2}", absPath, syncName, ex);
                    active = false;
                }
            }
            var sync = new SynchronizedDir(syncName, absPath, active);
            // The path is stored remotely with environment variables substituted, and
            // FromRemoteContainer expands them back.
            Dictionary<string, string> metadata = new Dictionary<string, string>{
                {"sysatia-syncfolder-localpath", PathUtils.SubstituteEnvironmentVars(absPath)}
            };
            // The order is remote container, then database row, then registry, then the Added
            // event. An exception from an earlier step stops the later ones.
            Model.Instance.CurrentAccount.CreateContainer(sync, CancellationToken.None, metadata);
            Model.Instance.DBHandler.Insert(sync);
            lock (_SynchronizedDirs)
            {
                _SynchronizedDirs[sync.Name] = sync;
            }
            RaiseSynchronizedDirChangedEvent(sync, SynchronizedDirChangedEventArgs.EventKind.Added);
            return sync;
        }

        public SynchronizedDir GetSynchronizedDirByName(string name = "default")
        {
            try
            {
                lock (_SynchronizedDirs)
                {
                    return _SynchronizedDirs[name];
                }
            }
            catch (KeyNotFoundException)
            {
                // A missing name surfaces as SynchronizationDirNotFoundException rather than
                // KeyNotFoundException.
                throw new SynchronizationDirNotFoundException("Cannot find container named " + name);
            }
        }

        public SynchronizedDir GetSynchronizedDirById(long id)
        {
            try
            {
                lock (_SynchronizedDirs)
                {
                    return _SynchronizedDirs.Values.First(s => s.Id == id);
                }
            }
            catch (InvalidOperationException)
            {
                // First throws InvalidOperationException when no folder has this id, and it is
                // rethrown as SynchronizationDirNotFoundException.
                throw new SynchronizationDirNotFoundException("Cannot find container with id " + id);
            }
        }

        /// <summary>
        /// Find the container hosting a given path.
        /// </summary>
        /// <param name="absPath">path to remote or local file</param>
        /// <returns>the hosting container</returns>
        public SynchronizedDir GetSynchronizedDirFromPath(string absPath)
        {
            string dirpath = NormalizedPath(absPath) + '/';

            lock (_SynchronizedDirs)
            {
                foreach (var sync in _SynchronizedDirs.Values)
                {
                    if (!string.IsNullOrWhiteSpace(sync.LocalPath))
                        if (dirpath.StartsWith(sync.LocalPath) || sync.LocalPath == dirpath)
                            return sync;
                }
            }

            throw new SynchronizationDirNotFoundException("Item '" + absPath + "' is not synchronized");
        }

        /// <summary>
        /// Check whether a synchronization name is valid.
        /// </summary>
        public bool IsSynchronizationNameValid(string name, out string reason)
        {
            // The reason strings are user-facing messages in French.
            if (string.IsNullOrWhiteSpace(name))
                reason = "Le nom du hub ne peut pas être vide";
            else if (_SynchronizedDirs.ContainsKey(name))
                reason = "Ce hub existe déjà.";
            else
                reason = null;
            return reason == null;
        }

        /// <summary>
        /// Each DeleteSynchronization raises Removed, and this class's own handler removes that
        /// entry, which makes the loop progress. The lock is re-entered on the same thread.
        /// </summary>
        public void CleanSynchronizedDir()
        {
            lock (_SynchronizedDirs)
            {
                while (_SynchronizedDirs.Count > 0)
                {
                    _SynchronizedDirs.Values.First().DeleteSynchronization();
                }
            }
        }

        private void SplitPath(string absPath, out SynchronizedDir sync, out string relativePath)
        {
            absPath = NormalizedPath(absPath);
            sync = GetSynchronizedDirFromPath(absPath);
            // LocalPath carries a trailing '/' that absPath lacks. With LocalPath "/home/u/docs/",
            // absPath "/home/u/docs" yields an empty relative path, and "/home/u/docs/a.txt"
            // yields "a.txt".
            relativePath = sync.LocalPath.Length >= absPath.Length ? string.Empty : absPath.Substring(sync.LocalPath.Length);
        }

        /// <summary>
        /// return the associated file for a given absolute path, computing the relative path if needed.
        /// </summary>
        public Telmeria.Sysatia.Sync.File GetFile(string absPath, bool allowCreate = false, bool isDirectory = false)
        {
            SynchronizedDir sync;
            string relativePath;
            SplitPath(absPath, out sync, out relativePath);
            // An empty relative path means the folder root itself, which is returned as the
            // folder's root File.
            if (relativePath == string.Empty)
                return sync.File;
            File file = sync.GetFile(relativePath);
            if (file != null)
                return file;
            if (!allowCreate)
                throw new SysatiaFileNotFoundException(absPath);
            // The new File is not saved here. It is filled from disk, and if that throws for any
            // reason, the caller's isDirectory flag and a Size of Int64.MaxValue are used instead.
            var newFile = new File();
            try
            {
                newFile.Update(sync, relativePath);
            }
            catch
            {
                newFile.Folder = isDirectory;
                newFile.Size = Int64.MaxValue;
            }
            return newFile;
        }

        public IStorableObject GetStorableObject(string absPath, bool? isDirectory = null)
        {
            SynchronizedDir sync;
            string relativePath;
            // Directory.Exists is checked on the raw path, before normalization.
            var folder = isDirectory.HasValue ? isDirectory.Value : Directory.Exists(absPath);
            SplitPath(absPath, out sync, out relativePath);
            return new StorableObjectDescriptor(sync, relativePath, folder, null);
        }

        /// <summary>
        /// split the last element of a path. Warning: does not norlamize the path.
        /// </summary>
        public static Tuple<string, string> SplitLastElement(string path)
        {
            // For "a/b/c" the result is ("a/b", "c"). For "c" it is ("", "c"). For "a/b/" it is
            // ("a/b", "").
            int pos = path.LastIndexOf('/', path.Length - 1);
            if (pos >= 0)
                return new Tuple<string, string>(path.Substring(0, pos), path.Substring(pos + 1, path.Length - pos - 1));
            else
                return new Tuple<string, string>(string.Empty, path);
        }


        /// <summary>
        /// For "C:\x" and "y\z" the result is "C:/x/y/z". An empty path1 gives the normalized path2
        /// without a leading slash.
        /// </summary>
        public static string Combine(string path1, string path2)
        {
            path1 = NormalizedPath(path1);
            if (path1 != string.Empty && !path1.EndsWith("/"))
                path1 += '/';
            return NormalizedPath(path1 + path2);
        }

        /// <summary>
        /// Perform a path normalization: remove double slashes, and conversion of Windows \ => sysatia's /.
        /// </summary>
        public static string NormalizedPath(string path)
        {
            // A leading double slash (a UNC path) is collapsed by the regex, so it is recorded
            // here and restored afterwards. For example, "\\srv\share\" becomes "//srv/share". The
            // root "/" normalizes to the empty string.
            bool wasUnc = path.StartsWith(@"\\") || path.StartsWith("//");
            path = _multipleSlash.Replace(path.Replace('\\', '/'), "/");
            if (wasUnc)
                path = '/' + path;
            return path.TrimEnd('/');
        }
    }
}
