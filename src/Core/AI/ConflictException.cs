using System;

namespace Telmeria.Sysatia.Sync.AI
{
	/// <summary>
	/// A conflict exception thrown when a change has been made locally or by sysaTia AND the data and metadata differ.
	/// </summary>
	internal class ConflictException : ApplicationException
	{
		public readonly Change NewChange;

		/// <summary>
		/// Creates a new instance BUT <b>does not</b> register the change in the TBC.<br/>
		/// The driver using this instance is supposed to call <see cref="ChangeInfo.AddOrResolveChange"/> when it detects a change.<br/>
		/// This insures that an exception can't be thrown AND partially handled. It's either done, or undone.
		/// </summary>
		/// <param name="c">The new change.</param>
		public ConflictException(Change c)
		{
			NewChange = c;
		}
	}
}
