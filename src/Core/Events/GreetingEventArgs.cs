/*
 * Event data carrying a message, an update link and a critical flag, held in public mutable
 * fields.
 */
using System;
namespace Telmeria.Sysatia.Sync
{
	public class GreetingEventArgs : EventArgs
	{
		public	string Message;
		public string UpdateLink;
		public bool IsCritical;

		public GreetingEventArgs(string message, string updateLink, bool isCritical): base()
		{
			Message = message;
			UpdateLink = updateLink;
			IsCritical = isCritical;
		}
	}
}
