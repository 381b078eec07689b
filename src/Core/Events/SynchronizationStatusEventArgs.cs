using System;

namespace Telmeria.Sysatia.Sync
{
	public class SynchonizationStatusEventArgs : EventArgs
	{
		public enum eStatus {
			IndexationStart,          // a scanning process has been started
			IndexationEnd,            // the scanning process is done
			SynchronizationStart,     // synchronization started
			SynchronizationItemStart, // we have started synchronizing a specific file
			SynchronizationItemError, // an error occurred
			SynchronizationItemEnd,   // we have finished synchronizing a specific file
			SynchronizationEnd,       // synchronization is done
			AllDone,                  // this is the end
			// internal error codes
			NotEnoughSpace,           // we run out of free space
			QuotaExceeded,            // we run out of quota space
			IndexationError,          // A line that could not be parsed
		};

		public SynchonizationStatusEventArgs(eStatus status, File target = null, long bytesNeeded = 0, string message = null)
		{
			Status = status;
			Target = target;
			BytesNeeded = bytesNeeded;
			Message = message;
		}

		public eStatus Status { get; private set; }
		public File Target { get; private set; }
		public long BytesNeeded { get; private set; }
		public string Message { get; private set; }
	}
}
