using System.Collections.Generic;
using Telmeria.Sysatia.Interface;

namespace Telmeria.Sysatia.Sync
{
	public class DirtyObjectManager
	{
		// key is container name, value is a set of dirtyPath
		private IDictionary<string, SortedSet<string>> _dirtyFiles;

		public DirtyObjectManager()
		{
			_dirtyFiles = new Dictionary<string, SortedSet<string>>();
		}

		private SortedSet<string> GetStoreForContainer(IStorableObject obj)
		{
			SortedSet<string> store = null;
			// Read calls also create an empty set for an unknown container. Callers must hold the
			// lock on _dirtyFiles.
			if (!_dirtyFiles.TryGetValue(obj.IContainer.Name, out store)) {
				store = new SortedSet<string>();
				_dirtyFiles.Add(obj.IContainer.Name, store);
			}
			return store;
		}

		/// <summary>
		/// Mark an object as dirty
		/// </summary>
		/// <param name="obj">the object to mark</param>
		public void MarkAsDirty(IStorableObject obj)
		{
			// An empty relative path is the container itself, which is never recorded.
			if (string.IsNullOrEmpty(obj.RelativePath)) {
				return; // do not store the container
			}
			lock (_dirtyFiles) {
				var store = GetStoreForContainer(obj);
				store.Add(obj.RelativePath);
			}
		}

		/// <summary>
		/// Clears the status of an object
		/// </summary>
		/// <param name="obj">the object to clear</param>
		public void ClearStatus(IStorableObject obj)
		{
			lock (_dirtyFiles) {
				var store = GetStoreForContainer(obj);
				store.Remove(obj.RelativePath);
			}
		}

		/// <summary>
		/// Clear the internal status of the manager.
		/// </summary>
		public void Clear()
		{
			lock (_dirtyFiles) {
				_dirtyFiles.Clear();
			}
		}

		public void Cleanup()
		{
			lock (_dirtyFiles) {
				foreach (var kvPair in _dirtyFiles) {
					string syncPath = Model.Instance.PathController.GetSynchronizedDirByName(kvPair.Key).LocalPath;
					// Drops paths that no longer exist on disk as either a file or a folder.
					kvPair.Value.RemoveWhere(relativePath => !System.IO.File.Exists(RootPathController.Combine(syncPath, relativePath)) && !System.IO.Directory.Exists(RootPathController.Combine(syncPath, relativePath)));
				}
			}
		}

		/// <summary>
		/// Tells whether this object, or for a folder anything below it,
		/// is marked as dirty
		/// </summary>
		/// <param name="obj">the object to check</param>
		public bool IsDirty(IStorableObject obj)
		{
			lock (_dirtyFiles) {
				var store = GetStoreForContainer(obj);
				if (store.Contains(obj.RelativePath)) {
					return true;
				}
				if (obj.Folder) {
					// The root folder has an empty path, so any entry in the container makes it
					// dirty.
					string path = string.IsNullOrEmpty(obj.RelativePath) ? string.Empty : obj.RelativePath.TrimEnd('/') + '/';
					// A descendant is dirty when the smallest entry at or after "path/" starts
					// with it. Example: with {"a/b", "c"} and folder "a", the view is ["a/b", "c"]
					// and "a/b" matches. The added '/' keeps "ab" from counting under "a". An
					// empty set has a null Max, which compares lower, so the view is skipped.
					if (store.Comparer.Compare(path, store.Max) <= 0) {
						var dirt = store.GetViewBetween(path, store.Max);
						return dirt.Count > 0 && dirt.Min.StartsWith(path);
					}
				}
				return false;
			}
		}
	}
}
