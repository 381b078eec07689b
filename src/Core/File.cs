using Telmeria.Sysatia.Interface;
using Telmeria.Sysatia.Sync.Miscellaneous;
using PetaPoco;
using System;
using System.IO;
using Telmeria.Sysatia.Sync.Database;

namespace Telmeria.Sysatia.Sync
{
	[PrimaryKey("Id", autoIncrement = true)]
	[TableName("files")]
	[ExplicitColumns]
	public class File : GenericDAO, IStorableObject
	{
		private string _relativePath;
		private DateTime _lastModifiedDate;
		private DateTime _lastUploadDate;

		public File()
		{
		}

		public File(string absolutePath)
		{
			this.Container = Model.Instance.PathController.GetSynchronizedDirFromPath(absolutePath);
			// A path equal to the container root becomes the empty relative path. Otherwise the
			// root prefix is cut off, and the setter strips the leading '/'.
			this.RelativePath = Container.LocalPath.Length >= absolutePath.Length ? string.Empty : absolutePath.Substring(Container.LocalPath.Length);
		}

		public File(string relativePath, SynchronizedDir container, DateTime lastModified, long size, IHash hash, bool folder)
		{
			RelativePath = relativePath;
			Container = container;
			LastModifiedDate = lastModified;
			Size = size;
			Hash = hash;
			Folder = folder;
		}

		/// <summary>
		/// Get a File instance for <paramref name="obj"/>. Generates a new one if obj is not a File instance.
		/// </summary>
		/// <param name="obj">An IStorableObject instance</param>
		/// <returns>a new File instance, or <paramref name="obj"/> is it already a File instance.</returns>
		/// <exception cref="ArgumentNullException">If <paramref name="obj"/> is null</exception>
		/// <exception cref="ArgumentException">If no synchronized dir corresponds to <paramref name="obj"/> IContainer name</exception>
		public static File FromIStorableObject(IStorableObject obj, bool allowCacheQuery = true)
		{
			File result = obj as File;
			if (result == null) { // let's create it if we can't find it
				SynchronizedDir sync = Model.Instance.PathController.GetSynchronizedDirByName(obj.IContainer.Name);
				// With allowCacheQuery false, a new File is always built, which has no Id yet.
				File file = allowCacheQuery ? sync.GetFile(obj.RelativePath) : null;
				if (file == null) {
					file = new File {
						Container = sync,
						RelativePath = obj.RelativePath,
					};
				}
				result = file;
				// This is set even when the file came from the cache, replacing its stored date.
				result.LastModifiedDate = DateTime.Now; // will be overwritten when updated
				result.Size = obj.Size;
				result.Hash = obj.Hash;
				result.Folder = obj.Folder;
			}
			return result;
		}

		public void Update(SynchronizedDir container, string relativePath)
		{
			this.RelativePath = relativePath;
			this.Container = container;
			Update(info: null); // null -> Update will guess the FileInfo
		}

		/// <summary>
		/// Update metadata's file based on information of .Net's framework FileInfo structure.
		///
		/// Note: This method always set LastModifiedDate to the value found in FileInfo.
		/// </summary>
		public void Update(FileInfo info = null)
		{
			string path = LocalPath;

			info = info ?? new FileInfo(path);

			this.LastModifiedDate = info.LastWriteTimeUtc;
			if (PathUtils.IsDirectory(info)) { // info.IsDirectory does not work under Mono
				this.Folder = true;
				this.Hash = null;
				this.Size = 0;
			}
			else if (info.Exists) {
				this.Folder = false;
				this.Size = info.Length;
			}
			else {
				// A path that is neither a folder nor an existing file throws.
				throw new ApplicationException(string.Format(Translations.FILE_NOT_EXISTS, path));
			}
		}

		public void Delete()
		{
			// Removes the row and every row below it. The '/' added before LikePrefix keeps a
			// sibling "ab" from matching "a". For the root, the empty prefix matches every row of
			// the container.
			var sql = new Sql().Where("SyncId = @0 AND (RelativePath = @1 OR RelativePath LIKE @2 ESCAPE '\\')", this.Container.Id, this.RelativePath, LikePrefix(RelativePath == string.Empty ? string.Empty : RelativePath + '/'));
			Model.Instance.DBHandler.Delete<File>(sql);
		}

		//#############################################################################
		// Properties
		//#############################################################################
		#region Properties

		[Column]
		public long SyncId
		{
			get { return this.Container.Id.Value; }
			// Setting the id from the ORM replaces Container with the matching synchronized dir.
			set { this.Container = Model.Instance.PathController.GetSynchronizedDirById(value); }
		}

		[Column]
		public virtual string RelativePath
		{
			get { return _relativePath; }
			// Slashes are trimmed at both ends so paths compare and combine consistently. A null
			// value throws.
			set { _relativePath = value.Trim('/'); }
		}

		[Column]
		public DateTime LastModifiedDate
		{
			get { return this._lastModifiedDate; }
			// Values of kind Local or Unspecified are converted as local time. Utc values are
			// stored unchanged.
			set { this._lastModifiedDate = value.ToUniversalTime(); }
		}

		[Column]
		public DateTime LastUploadDate
		{
			get { return this._lastUploadDate; }
			set { this._lastUploadDate = value.ToUniversalTime(); }
		}

		[Column]
		public long Size { get; set; }

		/// <summary>
		/// To allow NULL values in the DB, we have to use an intermediary property
		/// </summary>
		[Column("Hash")]
		[Obsolete("only for ORM")]
		public byte[] SerializedHash
		{
			get { return Hash != null ? Hash.Serialize() : null; }
			// Hashes are always read back through the current account, whichever account wrote
			// them.
			set { Hash = value == null ? null : Model.Instance.CurrentAccount.DeserializeHash(value); }
		}

		[Column]
		public bool Folder { get; set; }

		public string MimeType
		{
			get { return null; } // irrelevant, unused
		}

		public IHash Hash { get; set; }

		public SynchronizedDir Container { get; set; }
		#endregion

		//#############################################################################
		// Methods
		//#############################################################################
		#region Methods

		// IStorableObject implementation
		public IContainer IContainer
		{
			get { return Container; }
		}

		public string LocalPath
		{
			get { return RootPathController.Combine(Container.LocalPath, RelativePath); }
		}

		public string FullPath
		{
			get { return this.GetFullPath(); }
		}

		/// <summary>
		/// Copy the columns and the container of another file; its id only when withId.
		/// </summary>
		public void CopyFrom(File other, bool withId)
		{
			if (withId)
				Id = other.Id;
			Container = other.Container;
			RelativePath = other.RelativePath;
			LastModifiedDate = other.LastModifiedDate;
			LastUploadDate = other.LastUploadDate;
			Size = other.Size;
			Hash = other.Hash;
			Folder = other.Folder;
		}

		public bool NeedsUpdate(FileInfo info)
		{
			double delta = info.LastWriteTimeUtc.Subtract(LastModifiedDate).TotalSeconds;
			// Folders never need an update. A time gap of up to one second is ignored. Example:
			// stored 12:00:00.000 and on disk 12:00:00.900 gives 0.9, which is no change.
			return !this.Folder && (Hash == null || this.Size != info.Length || Math.Abs(delta) > 1.0); // Mono has milliseconds accuracy
		}
		#endregion
	}
}
