// Stand-in for the maker's Telmeria.Sysatia.Interface library: the storage types, account interfaces,
// events, constants and exceptions that the sync engine calls, written from its calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Telmeria.WS.SysatiaType;

namespace Telmeria.Sysatia.Interface
{
    public interface IContainer
    {
        string Name { get; }
    }

    public interface IHash
    {
        long Size { get; }
        byte[] Serialize();
    }

    public interface IStorableObject
    {
        IContainer IContainer { get; }
        string RelativePath { get; }
        bool Folder { get; }
        long Size { get; }
        IHash Hash { get; }
        string MimeType { get; }
    }

    public class StorableObjectDescriptor : IStorableObject
    {
        public StorableObjectDescriptor(IContainer container, string relativePath, bool folder, IHash hash = null, long size = -1)
        {
            IContainer = container;
            RelativePath = relativePath;
            Folder = folder;
            Hash = hash;
            Size = size;
        }

        public IContainer IContainer { get; private set; }
        public string RelativePath { get; private set; }
        public bool Folder { get; private set; }
        public long Size { get; private set; }
        public IHash Hash { get; private set; }
        public string MimeType { get { return null; } }
    }

    public static class IStorableObjectUtility
    {
        public static string GetFullPath(this IStorableObject obj)
        {
            return obj.IContainer.Name + "/" + obj.RelativePath;
        }
    }

    public interface ICacheHelper
    {
        IHash Get(IContainer cont, string relativePath, DateTime currentLastModified);
        void Put(IContainer cont, string relativePath, DateTime lastModified, IHash hash);
        void Delete(IContainer cont, string relativePath);
        void Clear();
    }

    public class Greetings
    {
        public string FlashMessage { get; set; }
        public string UpgradeLink { get; set; }
        public bool CanContinue { get; set; }
    }

    public class AccountStatistics
    {
        /// <summary>Quota in bytes, -1 when unlimited.</summary>
        public long Quota { get; set; }
        public long BytesUsed { get; set; }
    }

    public enum Channel
    {
        Upload,
        Download
    }

    public class BandwidthConsumedEventArgs : EventArgs
    {
        public BandwidthConsumedEventArgs(object target, Channel channel, long bytes)
        {
            Target = target;
            Channel = channel;
            Bytes = bytes;
        }

        public object Target { get; private set; }
        public Channel Channel { get; private set; }
        public long Bytes { get; private set; }
    }

    public interface IAccountHandler
    {
        IAccount Connect(string login, string password);
        Greetings GetGreetings(CultureInfo culture);
    }

    public interface IAccount : IDisposable
    {
        ICacheHelper CacheHelper { get; set; }
        long UploadBandwidth { get; set; }
        long DownloadBandwidth { get; set; }
        string UpgradeUrl { get; }
        string WebAppUrl { get; }
        IHash DummyHash { get; }

        event EventHandler<BandwidthConsumedEventArgs> BandwidthConsumed;

        IEnumerable<IContainer> Containers(CancellationToken token);
        void CreateContainer(IContainer container, CancellationToken token, IDictionary<string, string> metadata);
        void DeleteContainer(IContainer container, CancellationToken token);
        IDictionary<string, string> Metadata(IContainer container, CancellationToken token, bool refresh);
        void AddContainerMetadata(IContainer container, CancellationToken token, IDictionary<string, string> metadata);

        IEnumerable<IStorableObject> List(IStorableObject prefix, CancellationToken token, bool recursive, Func<string, bool> exclude);
        IStorableObject Exists(IStorableObject obj, CancellationToken token, IDictionary<string, string> metadata = null);
        void Put(Stream stream, IStorableObject obj, CancellationToken token, object target = null, IDictionary<string, string> metadata = null);
        IDictionary<string, string> Get(Stream stream, IStorableObject obj, CancellationToken token, object target);
        void Mkdir(IStorableObject obj, CancellationToken token);
        void Delete(IStorableObject obj, CancellationToken token);
        void Move(IStorableObject from, IStorableObject to, CancellationToken token);
        void Copy(IStorableObject from, IStorableObject to, CancellationToken token, IDictionary<string, string> metadata);

        IHash ComputeHash(IStorableObject remote, Stream stream, CancellationToken token);
        IHash DeserializeHash(byte[] serialized);
        AccountStatistics GetAccountStatistics(CancellationToken token);

        IPublishUrl Publish(IStorableObject obj, string password);
        void Unpublish(IStorableObject obj);
        IEnumerable<IPublishUrl> GetAllPublications();
    }

    public static class Constant
    {
        public static class Backend
        {
            public const string SYNCFOLDER_LASTSYNC = "sysatia-syncfolder-lastsync-desktop";
        }
    }
}

namespace Telmeria.Sysatia.Interface.Exceptions
{
    public class SysatiaException : Exception
    {
        public SysatiaException(string message, string localizedMessage = null) : base(message)
        {
            LocalizedMessage = localizedMessage;
        }

        public string LocalizedMessage { get; private set; }
    }

    /// <summary>
    /// Storage errors; the shared instances are compared by reference.
    /// </summary>
    public class StorageError : SysatiaException
    {
        public static readonly StorageError FileNotFound = new StorageError("file not found");
        public static readonly StorageError QuotaExceeded = new StorageError("quota exceeded");

        private StorageError(string message) : base(message) { }
    }
}
