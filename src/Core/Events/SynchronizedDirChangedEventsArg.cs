/*
 * Event data reporting that a synchronized directory was added, removed or changed.
 */
using System;

namespace Telmeria.Sysatia.Sync
{
	public class SynchronizedDirChangedEventArgs : EventArgs
	{
		public enum EventKind
		{
			Added,
			Removed,
			Changed
		}

		/// <summary>
		/// Field is required for every kind, so callers must pass a value even for Added or
		/// Removed.
		/// </summary>
		public SynchronizedDirChangedEventArgs(SynchronizedDir sync, EventKind kind, string field)
		{
			Sync = sync;
			this.Kind = kind;
			this.Field = field;
		}

		public SynchronizedDir Sync { get; private set; }

		public EventKind Kind { get; private set; }
		public string Field { get; private set; }
	}
}
