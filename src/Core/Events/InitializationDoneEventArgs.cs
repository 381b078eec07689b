/*
 * Event data reporting the result of initialization as three lists of synchronized directories:
 * new ones, deleted ones, and ones whose sync path is missing.
 */
using System.Collections.Generic;

namespace Telmeria.Sysatia.Sync
{
	public class InitializationDoneEventArgs : System.EventArgs
	{
		/// <summary>
		/// The readonly fields only fix the list references; the lists are stored as passed in and
		/// stay mutable.
		/// </summary>
		public readonly IList<SynchronizedDir> NewSynchronizedDirs;
        public readonly IList<SynchronizedDir> DeletedSynchronizedDirs;
        public readonly IList<SynchronizedDir> SyncPathMissingSynchronizedDirs;

		public InitializationDoneEventArgs(IList<SynchronizedDir> newSynchronizedDirs, IList<SynchronizedDir> deletedSynchronizedDirs, IList<SynchronizedDir> syncPathMissingSynchronizedDirs)
		{
			NewSynchronizedDirs = newSynchronizedDirs;
			DeletedSynchronizedDirs = deletedSynchronizedDirs;
			SyncPathMissingSynchronizedDirs = syncPathMissingSynchronizedDirs;
		}
	}
}
