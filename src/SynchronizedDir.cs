using System;
using System.Collections.Generic;
using System.Linq;
using PetaPoco;
using Telmeria.Sysatia.Sync.Library.Interface;
using Telmeria.Sysatia.Interface;
using Telmeria.Utility;
using System.IO;
using Telmeria.Sysatia.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Sysatia.Sync.Miscellaneous;
using Telmeria.Sysatia.Sync.Database;
using Telmeria.Sysatia.Interface.Exceptions;
using System.Globalization;
using Telmeria.Sysatia.Sync.Option;
using System.Threading;

namespace Telmeria.Sysatia.Sync
{
    /// <summary>
    /// PetaPoco class defining a synchronized dir (in db and in model)
    /// 
    /// The local path is the path being synchronized.
    /// 
    /// </summary>
    [PrimaryKey("Id", autoIncrement = true), TableName("synchronizedDirs"), ExplicitColumns]
    public class SynchronizedDir : GenericDAO, IContainer
    {
        #region DATA MEMBERS
        /// <summary>
        /// Local path of the directory being synchronized. 
        /// </summary>
        private string _localPath;
        /// <summary>
        /// Name of the related container.
        /// </summary>
        private string _syncName;
        private bool _isActive;
        #endregion

        public SynchronizedDir()
        {
        }

        public SynchronizedDir(string syncName, string localPath, bool isActive)
        {
            SyncName = syncName;
            // IsActive is set before LocalPath so the setter's nesting check applies to dirs
            // created active.
            IsActive = isActive;
            LocalPath = localPath;
        }

        #region public entities
        [Column]
        public string SyncName
        {
            get { return _syncName; }
            set
            {
                if (_syncName == value)
                    return;
                _syncName = value;
                Model.Instance.PathController.RaiseSynchronizedDirChangedEvent(this, SynchronizedDirChangedEventArgs.EventKind.Changed, "SyncName");
            }
        }

        [Column]
        public string LocalPath
        {
            get { return _localPath; }
            set
            {
                if (value != null)
                {
                    // The physical path is resolved only for existing directories. The nesting
                    // check runs only while the dir is active.
                    if (Directory.Exists(value))
                        value = PlatformManager.Instance.GetPhysicalPath(value);
                    value = RootPathController.NormalizedPath(value);
                    if (_isActive && !Model.Instance.PathController.CanBeSynchronized(value, this))
                        throw new RootPathController.NestedSyncException(value);
                }
                // The trailing '/' is what GetSynchronizedDirFromPath and SplitPath rely on for
                // prefix matching. The comparison below runs after normalization, so equivalent
                // spellings are no-ops.
                if (!string.IsNullOrEmpty(value) && !value.EndsWith("/"))
                    value += '/';
                if (_localPath == value)
                    return;
                // The first assignment does not flush file rows. Any later change deletes the rows
                // recorded under the old path, and activities are aborted in both cases.
                bool silent = _localPath == null;
                // Even if we've renamed the directory, notifications still use the old path.
                Model.Instance.AbortActivities();
                if (!silent)
                    FlushFiles();
                _localPath = value;
                Model.Instance.PathController.RaiseSynchronizedDirChangedEvent(this, SynchronizedDirChangedEventArgs.EventKind.Changed, "LocalPath");
            }
        }

        [Column]
        public bool IsActive
        {
            // Reports false when LocalPath is null, even if the stored flag is true. The setter
            // compares the raw flag.
            get { return _isActive && LocalPath != null; }
            set
            {
                if (_isActive == value)
                    return;
                _isActive = value;
                Model.Instance.PathController.RaiseSynchronizedDirChangedEvent(this, SynchronizedDirChangedEventArgs.EventKind.Changed, "IsActive");
            }
        }

        [Column]
        public string Filters { get; set; }

        /// <summary>
        /// Permissions
        /// </summary>
        public enum ActionStrategy
        {
            Allow,
            Drop,
            AskBefore,
            AskBeforeOverwrite
        };
        [Column]
        public ActionStrategy DownloadStrategy { get; set; }
        [Column]
        public ActionStrategy UploadStrategy { get; set; }
        [Column]
        public ActionStrategy LocalDeleteStrategy { get; set; }
        [Column]
        public ActionStrategy RemoteDeleteStrategy { get; set; }

        #endregion
        // Guid for the bundle
        [Column]
        public Guid Guid { get; set; }
        #region logic part
        /// <summary>
        /// Name of the container on the hub
        /// </summary>
        public string Name { get { return SyncName; } }
        private File _file;
        /// <summary>
        /// The associated root file
        /// </summary>
        public Telmeria.Sysatia.Sync.File File { get { return _file ?? (_file = new File(string.Empty, this, DateTime.Now, 0, null, true)); } }


        /// <summary>
        /// Check if the sync dir is consistent on the remote side
        /// </summary>
        public bool IsConsistent
        {
            get
            {
                // Each read is a remote metadata call.
                var metadata = Model.Instance.CurrentAccount.Metadata(this, CancellationToken.None, true);
                return metadata.Keys.Any(n => n.StartsWith("sysatia-syncfolder-lastsync-"));
            }
        }

        public bool CheckHealth()
        {
            // Inactive dirs return false without touching the disk. A vanished directory switches
            // the dir off and raises Changed.
            if (!IsActive)
                return false;
            if (!Directory.Exists(LocalPath))
            {
                Log.Main.Warn("Disable container {0} because local path ({1}) does not exist anymore.", Name, LocalPath);
                IsActive = false;
            }
            return IsActive;
        }

        /// <summary>
        /// Remove a container
        /// </summary>
        public void DeleteSynchronization()
        {
            // File rows go first, then the dir row. The Removed event makes RootPathController
            // drop it from its dictionary.
            FlushFiles();
            Model.Instance.DBHandler.Delete(this);
            Model.Instance.PathController.RaiseSynchronizedDirChangedEvent(this, SynchronizedDirChangedEventArgs.EventKind.Removed);
        }

        /// <summary>
        /// Remove a container and its content from sysatia s well as synchronized db content
        /// </summary>
        public void DeleteSynchronizationFromRemote(CancellationToken token)
        {
            // The remote delete comes first. If it throws, local rows and the dictionary entry are
            // kept.
            Model.Instance.CurrentAccount.DeleteContainer(this, token);
            DeleteSynchronization();
        }

        /// <summary>
        /// Return all files managed in this sync dir
        /// </summary>
        public List<Telmeria.Sysatia.Sync.File> ContainedFiles()
        {
            return new List<Telmeria.Sysatia.Sync.File>(Model.Instance.DBHandler.Select<Telmeria.Sysatia.Sync.File>(new Sql().Where("SyncId = @0", Id)));
        }

        /// <summary>
        /// Return all files managed in this sync dir with the prefix relativePath
        /// </summary>
        public List<Telmeria.Sysatia.Sync.File> ContainedFiles(string prefix)
        {
            // Example: "docs/" matches the row "docs" plus rows whose path starts with "docs/".
            // "docsx" does not share that prefix. An empty prefix uses an empty pattern prefix.
            prefix = prefix.TrimEnd('/');
            var query = new Sql().Where(
                "SyncId = @0 AND (RelativePath = @1 OR RelativePath LIKE @2 ESCAPE '\\')", 
                Id, prefix, LikePrefix(prefix == string.Empty ? string.Empty : prefix + '/'));
            return new List<Telmeria.Sysatia.Sync.File>(Model.Instance.DBHandler.Select<Telmeria.Sysatia.Sync.File>(query));
        }

        /// <summary>
        /// Return the file managed in this sync dir at the given relative path
        /// </summary>
        public File GetFile(string relativePath)
        {
            var query = new Sql().Where("SyncId = @0 AND RelativePath = @1", Id, relativePath);
            return Model.Instance.DBHandler.SelectOne<File>(query);
        }

        /// <summary>
        /// Tag the remote container as being synchronized
        /// </summary>
        public void SetSynchronizationTag(CancellationToken token)
        {
            // en-US culture with RFC1123 keeps the UTC timestamp format independent of the machine
            // culture.
            CultureInfo enUSculture = CultureInfo.GetCultureInfo("en-US");
            Model.Instance.CurrentAccount.AddContainerMetadata(this, token, new Dictionary<string, string>{
                    {Telmeria.Sysatia.Interface.Constant.Backend.SYNCFOLDER_LASTSYNC, DateTime.UtcNow.ToString(enUSculture.DateTimeFormat.RFC1123Pattern, enUSculture)}});
        }

        public void FlushFiles()
        {
            Model.Instance.DBHandler.Delete<File>(new Sql().Where("SyncId = @0", Id));
        }
        #endregion
    }
}
