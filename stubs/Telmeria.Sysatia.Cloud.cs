// Stand-in for the sysaTia storage service and its client library: accounts, containers and objects kept in
// the folder named by the environment variable SYSATIA_STORAGE (see README). It does the real work on that folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Newtonsoft.Json;
using Telmeria.Sysatia.Interface;
using Telmeria.Sysatia.Interface.Exceptions;
using Telmeria.WS;
using Telmeria.WS.SysatiaType;

namespace Telmeria.Sysatia.Cloud
{
    /// <summary>
    /// MD5 of the content with its length.
    /// </summary>
    public sealed class Md5Hash : IHash
    {
        private readonly byte[] _digest;

        public Md5Hash(byte[] digest, long size)
        {
            _digest = digest;
            Size = size;
        }

        public long Size { get; private set; }

        public byte[] Serialize()
        {
            return BitConverter.GetBytes(Size).Concat(_digest).ToArray();
        }

        public static Md5Hash Deserialize(byte[] serialized)
        {
            return new Md5Hash(serialized.Skip(8).ToArray(), BitConverter.ToInt64(serialized, 0));
        }

        public override bool Equals(object obj)
        {
            var other = obj as Md5Hash;
            return other != null && other.Size == Size && other._digest.SequenceEqual(_digest);
        }

        public override int GetHashCode()
        {
            return BitConverter.ToInt32(_digest, 0) ^ Size.GetHashCode();
        }
    }

    public class NamedContainer : IContainer
    {
        public NamedContainer(string name) { Name = name; }
        public string Name { get; private set; }
    }

    public class PublishUrl : IPublishUrl
    {
        public string ContainerName { get; set; }
        public string FileResource { get; set; }
        public string IndirectUrl { get; set; }
    }

    public class SysatiaAccountHandler : IAccountHandler
    {
        internal static string Root
        {
            get
            {
                var root = Environment.GetEnvironmentVariable("SYSATIA_STORAGE");
                if (string.IsNullOrEmpty(root))
                    throw new SysatiaException("SYSATIA_STORAGE is not set", "The storage service is not configured (SYSATIA_STORAGE).");
                return root;
            }
        }

        public IAccount Connect(string login, string password)
        {
            var passwordFile = Path.Combine(Root, login, ".password");
            if (login.Length == 0 || login.StartsWith(".") || !File.Exists(passwordFile)
                || File.ReadAllText(passwordFile).TrimEnd('\r', '\n') != password)
                throw new SysatiaException("authentication failed for " + login, "Wrong login or password.");
            return new SysatiaAccount(Path.Combine(Root, login));
        }

        public Greetings GetGreetings(CultureInfo culture)
        {
            var path = Path.Combine(Root, "greetings.json");
            return File.Exists(path) ? JsonConvert.DeserializeObject<Greetings>(File.ReadAllText(path)) : null;
        }
    }

    public class SysatiaAccount : IAccount
    {
        private const int CHUNK = 64 * 1024;

        /// <summary>The account's own records, kept in its .records.json entry.</summary>
        private class Records
        {
            public Dictionary<string, Dictionary<string, string>> Containers = new Dictionary<string, Dictionary<string, string>>();
            public Dictionary<string, Dictionary<string, string>> Objects = new Dictionary<string, Dictionary<string, string>>();
            public Dictionary<string, string> Publications = new Dictionary<string, string>();
        }

        private static readonly object _recordsLock = new object();
        private readonly string _root;

        public SysatiaAccount(string root)
        {
            _root = root;
            DummyHash = new Md5Hash(new byte[16], 0);
        }

        public ICacheHelper CacheHelper { get; set; }
        public long UploadBandwidth { get; set; }
        public long DownloadBandwidth { get; set; }
        public string UpgradeUrl { get { return "https://sysatia.example/upgrade"; } }
        public string WebAppUrl { get { return "https://sysatia.example/app"; } }
        public IHash DummyHash { get; private set; }

        public event EventHandler<BandwidthConsumedEventArgs> BandwidthConsumed;

        #region records
        private T WithRecords<T>(Func<Records, T> action, bool write)
        {
            lock (_recordsLock)
            using (var file = LockRecords())
            {
                var text = new StreamReader(file).ReadToEnd();
                var records = text.Length > 0 ? JsonConvert.DeserializeObject<Records>(text) : new Records();
                var result = action(records);
                if (write)
                {
                    file.SetLength(0);
                    using (var writer = new StreamWriter(file))
                        writer.Write(JsonConvert.SerializeObject(records));
                }
                return result;
            }
        }

        /// <summary>The records file, locked against the other processes of this account (the lock ends with the stream).</summary>
        private FileStream LockRecords()
        {
            while (true)
            {
                var file = new FileStream(Path.Combine(_root, ".records.json"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                try
                {
                    file.Lock(0, 1);
                    return file;
                }
                catch (IOException)
                {
                    file.Dispose();
                    Thread.Sleep(10);
                }
            }
        }

        private static string Key(IStorableObject obj)
        {
            return obj.IContainer.Name + "/" + obj.RelativePath.Trim('/');
        }

        private static bool IsAtOrBelow(string key, string prefix)
        {
            return key == prefix || key.StartsWith(prefix + "/");
        }

        private IDictionary<string, string> ObjectMetadata(IStorableObject obj)
        {
            return WithRecords(r => r.Objects.ContainsKey(Key(obj)) ? new Dictionary<string, string>(r.Objects[Key(obj)]) : new Dictionary<string, string>(), false);
        }

        private void SetObjectMetadata(IStorableObject obj, IDictionary<string, string> metadata)
        {
            WithRecords(r => r.Objects[Key(obj)] = new Dictionary<string, string>(metadata ?? new Dictionary<string, string>()), true);
        }

        private void ForgetRecords(Records records, string prefix)
        {
            foreach (var key in records.Objects.Keys.Where(k => IsAtOrBelow(k, prefix)).ToList())
                records.Objects.Remove(key);
            foreach (var key in records.Publications.Keys.Where(k => IsAtOrBelow(k, prefix)).ToList())
                records.Publications.Remove(key);
        }
        #endregion

        #region paths
        private string ContainerPath(IContainer container)
        {
            return Path.Combine(_root, container.Name);
        }

        private string PathOf(IStorableObject obj)
        {
            var relative = obj.RelativePath.Trim('/');
            return relative.Length == 0 ? ContainerPath(obj.IContainer) : Path.Combine(ContainerPath(obj.IContainer), relative);
        }

        private IStorableObject Describe(IContainer container, string relativePath, string path, CancellationToken token)
        {
            if (Directory.Exists(path))
                return new StorableObjectDescriptor(container, relativePath, true, null, 0);
            var info = new FileInfo(path);
            IHash hash = CacheHelper == null ? null : CacheHelper.Get(container, relativePath, info.LastWriteTimeUtc);
            if (hash == null || hash.Size != info.Length)
            {
                using (var stream = info.OpenRead())
                    hash = ComputeHash(null, stream, token);
                if (CacheHelper != null)
                    CacheHelper.Put(container, relativePath, info.LastWriteTimeUtc, hash);
            }
            return new StorableObjectDescriptor(container, relativePath, false, hash, info.Length);
        }

        private string Existing(IStorableObject obj)
        {
            var path = PathOf(obj);
            if (!File.Exists(path) && !Directory.Exists(path))
                throw StorageError.FileNotFound;
            return path;
        }
        #endregion

        #region containers
        public IEnumerable<IContainer> Containers(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            return new DirectoryInfo(_root).GetDirectories().Where(d => !d.Name.StartsWith("."))
                .Select(d => (IContainer)new NamedContainer(d.Name)).ToList();
        }

        public void CreateContainer(IContainer container, CancellationToken token, IDictionary<string, string> metadata)
        {
            token.ThrowIfCancellationRequested();
            Directory.CreateDirectory(ContainerPath(container));
            WithRecords(r => r.Containers[container.Name] = new Dictionary<string, string>(metadata ?? new Dictionary<string, string>()), true);
        }

        public void DeleteContainer(IContainer container, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (Directory.Exists(ContainerPath(container)))
                Directory.Delete(ContainerPath(container), true);
            WithRecords(r => { r.Containers.Remove(container.Name); ForgetRecords(r, container.Name); return 0; }, true);
        }

        public IDictionary<string, string> Metadata(IContainer container, CancellationToken token, bool refresh)
        {
            token.ThrowIfCancellationRequested();
            return WithRecords(r => new Dictionary<string, string>(r.Containers.ContainsKey(container.Name) ? r.Containers[container.Name] : new Dictionary<string, string>()), false);
        }

        public void AddContainerMetadata(IContainer container, CancellationToken token, IDictionary<string, string> metadata)
        {
            token.ThrowIfCancellationRequested();
            WithRecords(r =>
            {
                if (!r.Containers.ContainsKey(container.Name))
                    r.Containers[container.Name] = new Dictionary<string, string>();
                foreach (var kv in metadata)
                    r.Containers[container.Name][kv.Key] = kv.Value;
                return 0;
            }, true);
        }
        #endregion

        #region objects
        public IEnumerable<IStorableObject> List(IStorableObject prefix, CancellationToken token, bool recursive, Func<string, bool> exclude)
        {
            var result = new List<IStorableObject>();
            var pending = new Stack<string>();
            pending.Push(prefix.RelativePath.Trim('/'));
            while (pending.Count > 0)
            {
                var folder = pending.Pop();
                var folderPath = PathOf(new StorableObjectDescriptor(prefix.IContainer, folder, true));
                if (!Directory.Exists(folderPath))
                    continue;
                foreach (var entry in Directory.EnumerateFileSystemEntries(folderPath))
                {
                    token.ThrowIfCancellationRequested();
                    var relative = (folder.Length == 0 ? "" : folder + "/") + Path.GetFileName(entry);
                    if (exclude != null && exclude(relative))
                        continue;
                    var obj = Describe(prefix.IContainer, relative, entry, token);
                    result.Add(obj);
                    if (obj.Folder && recursive)
                        pending.Push(relative);
                }
            }
            return result;
        }

        public IStorableObject Exists(IStorableObject obj, CancellationToken token, IDictionary<string, string> metadata = null)
        {
            token.ThrowIfCancellationRequested();
            var path = PathOf(obj);
            if (!File.Exists(path) && !Directory.Exists(path))
                return null;
            if (metadata != null)
            {
                foreach (var kv in ObjectMetadata(obj))
                    metadata[kv.Key] = kv.Value;
            }
            return Describe(obj.IContainer, obj.RelativePath.Trim('/'), path, token);
        }

        private void Transfer(Stream from, Stream to, CancellationToken token, object target, Channel channel, long bandwidth)
        {
            var buffer = new byte[CHUNK];
            long total = 0;
            var started = DateTime.UtcNow;
            int read;
            while ((read = from.Read(buffer, 0, buffer.Length)) > 0)
            {
                token.ThrowIfCancellationRequested();
                to.Write(buffer, 0, read);
                total += read;
                if (BandwidthConsumed != null)
                    BandwidthConsumed(this, new BandwidthConsumedEventArgs(target, channel, read));
                if (bandwidth > 0)
                {
                    var due = started.AddSeconds((double)total / bandwidth) - DateTime.UtcNow;
                    if (due > TimeSpan.Zero)
                        token.WaitHandle.WaitOne(due);
                }
            }
            token.ThrowIfCancellationRequested();
        }

        public void Put(Stream stream, IStorableObject obj, CancellationToken token, object target = null, IDictionary<string, string> metadata = null)
        {
            token.ThrowIfCancellationRequested();
            var path = PathOf(obj);
            var stats = GetAccountStatistics(token);
            long replaced = File.Exists(path) ? new FileInfo(path).Length : 0;
            if (stats.Quota >= 0 && stats.BytesUsed - replaced + (stream.Length - stream.Position) > stats.Quota)
                throw StorageError.QuotaExceeded;

            var temp = Path.Combine(_root, ".tmp", Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.GetDirectoryName(temp));
            try
            {
                using (var file = File.Create(temp))
                    Transfer(stream, file, token, target, Channel.Upload, UploadBandwidth);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (File.Exists(path))
                    File.Delete(path);
                File.Move(temp, path);
            }
            finally
            {
                if (File.Exists(temp))
                    File.Delete(temp);
            }
            SetObjectMetadata(obj, metadata);
        }

        public IDictionary<string, string> Get(Stream stream, IStorableObject obj, CancellationToken token, object target)
        {
            token.ThrowIfCancellationRequested();
            var path = PathOf(obj);
            if (!File.Exists(path))
                throw StorageError.FileNotFound;
            using (var file = File.OpenRead(path))
                Transfer(file, stream, token, target, Channel.Download, DownloadBandwidth);
            return ObjectMetadata(obj);
        }

        public void Mkdir(IStorableObject obj, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            Directory.CreateDirectory(PathOf(obj));
        }

        public void Delete(IStorableObject obj, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var path = PathOf(obj);
            if (Directory.Exists(path))
                Directory.Delete(path, true);
            else if (File.Exists(path))
                File.Delete(path);
            WithRecords(r => { ForgetRecords(r, Key(obj)); return 0; }, true);
        }

        public void Move(IStorableObject from, IStorableObject to, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var source = Existing(from);
            var destination = PathOf(to);
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            if (Directory.Exists(source))
                Directory.Move(source, destination);
            else
            {
                if (File.Exists(destination))
                    File.Delete(destination);
                File.Move(source, destination);
            }
            WithRecords(r =>
            {
                string fromKey = Key(from), toKey = Key(to);
                foreach (var key in r.Objects.Keys.Where(k => IsAtOrBelow(k, fromKey)).ToList())
                {
                    r.Objects[toKey + key.Substring(fromKey.Length)] = r.Objects[key];
                    r.Objects.Remove(key);
                }
                return 0;
            }, true);
        }

        public void Copy(IStorableObject from, IStorableObject to, CancellationToken token, IDictionary<string, string> metadata)
        {
            token.ThrowIfCancellationRequested();
            var source = Existing(from);
            var destination = PathOf(to);
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            File.Copy(source, destination, true);
            SetObjectMetadata(to, metadata);
        }
        #endregion

        #region hash and statistics
        public IHash ComputeHash(IStorableObject remote, Stream stream, CancellationToken token)
        {
            using (var md5 = MD5.Create())
            {
                var buffer = new byte[CHUNK];
                long size = 0;
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    md5.TransformBlock(buffer, 0, read, null, 0);
                    size += read;
                }
                md5.TransformFinalBlock(buffer, 0, 0);
                return new Md5Hash(md5.Hash, size);
            }
        }

        public IHash DeserializeHash(byte[] serialized)
        {
            return Md5Hash.Deserialize(serialized);
        }

        public AccountStatistics GetAccountStatistics(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var quotaFile = Path.Combine(_root, ".quota");
            return new AccountStatistics
            {
                Quota = File.Exists(quotaFile) ? long.Parse(File.ReadAllText(quotaFile).Trim(), CultureInfo.InvariantCulture) : -1,
                BytesUsed = Containers(token).Sum(c => new DirectoryInfo(ContainerPath(c)).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length))
            };
        }
        #endregion

        #region publications
        public IPublishUrl Publish(IStorableObject obj, string password)
        {
            if (Exists(obj, CancellationToken.None) == null)
                throw new WebServiceException(WebserviceStatus.FILE_NOT_FOUND);
            var key = Key(obj);
            var url = WithRecords(r =>
            {
                if (r.Publications.ContainsKey(key))
                    return null;
                return r.Publications[key] = "https://sysatia.example/share/" + Guid.NewGuid().ToString("N");
            }, true);
            if (url == null)
                throw new WebServiceException(WebserviceStatus.FILE_ALREADY_PUBLISHED);
            return new PublishUrl { ContainerName = obj.IContainer.Name, FileResource = obj.RelativePath.Trim('/'), IndirectUrl = url };
        }

        public void Unpublish(IStorableObject obj)
        {
            if (!WithRecords(r => r.Publications.Remove(Key(obj)), true))
                throw new WebServiceException(WebserviceStatus.FILE_NOT_PUBLISHED);
        }

        public IEnumerable<IPublishUrl> GetAllPublications()
        {
            return WithRecords(r => r.Publications.Select(p =>
            {
                int slash = p.Key.IndexOf('/');
                return (IPublishUrl)new PublishUrl { ContainerName = p.Key.Substring(0, slash), FileResource = p.Key.Substring(slash + 1), IndirectUrl = p.Value };
            }).ToList(), false);
        }
        #endregion

        public void Dispose()
        {
            BandwidthConsumed = null;
        }
    }
}
