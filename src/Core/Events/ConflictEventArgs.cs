/*
 * Event data for a synchronization conflict, holding the conflict kind and one or two storable
 * objects, all fixed at construction.
 */
using System;
using Telmeria.Sysatia.Interface;

namespace Telmeria.Sysatia.Sync
{
	public class ConflictEventArgs : EventArgs
	{
		public enum ConflictKind
		{
			ModificationConflict,
			CaseConflict,
			NameConflict,
			UnresolvedNameConflict,
			TooLongName,
		}

		public ConflictEventArgs(ConflictKind kind, IStorableObject first, IStorableObject second = null)
		{
			Kind = kind;
			First = first;
			// Second is null whenever the caller passes only one object.
			Second = second;
		}

		public ConflictKind Kind { get; private set; }
		public IStorableObject First { get; private set; }
		public IStorableObject Second { get; private set; }
	}
}
