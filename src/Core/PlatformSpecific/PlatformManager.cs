using System;
using System.Collections.Generic;
using System.IO;
using Telmeria.Sysatia.Cloud;
using Telmeria.Sysatia.Interface;

namespace Telmeria.Sysatia.Sync.Library.Interface.PlatformSpecific
{
    /// <summary>
    /// Shell links to the synchronized folder.
    /// </summary>
    public interface ILink
    {
        void CreateLinks(string path);
        void RemoveLinks();
    }

    /// <summary>
    /// What depends on the platform: here, Mono on a Unix file system.
    /// </summary>
    public class PlatformManager
    {
        public static readonly PlatformManager Instance = new PlatformManager();

        private readonly IThumbnailGenrator _thumbnailGenerator = new ThumbnailGenerator();

        public string GetPhysicalPath(string path)
        {
            return Path.GetFullPath(path);
        }

        public StringComparer FileSystemComparer
        {
            get { return StringComparer.Ordinal; }
        }

        public IEnumerable<string> EnumerateDirectory(string path)
        {
            return Directory.EnumerateFileSystemEntries(path);
        }

        /// <summary>
        /// Relative path filters of files the platform keeps for itself.
        /// </summary>
        public IEnumerable<string> SystemFilters
        {
            get { return new string[0]; }
        }

        /// <summary>
        /// This platform has no shell links.
        /// </summary>
        public ILink Link
        {
            get { return null; }
        }

        public IThumbnailGenrator ThumbnailGenerator
        {
            get { return _thumbnailGenerator; }
        }

        public IAccountHandler MakeBackend()
        {
            return new SysatiaAccountHandler();
        }
    }
}
