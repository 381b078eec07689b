/*
 * Event data for a user-facing warning with level, title, message and a persist flag that defaults
 * to false.
 */
using System;

namespace Telmeria.Sysatia.Sync
{
	public class WarnEventArgs : EventArgs
	{
		public enum eWarnLevel
		{
			Off,
			Info,
			Warning,
			Error,
			Critical
		}

		public WarnEventArgs(eWarnLevel warnLevel, string title, string message, bool persist = false)
		{
			WarnLevel = warnLevel;
			Message = message;
			Title = title;
			Persist = persist;
		}

		/// <summary>
		/// Public setters let handlers change the warning after it has been raised.
		/// </summary>
		public eWarnLevel WarnLevel { get; set; }

		public string Message { get; set; }

		public string Title { get; set; }

		public bool Persist { get; set; }
	}
}
