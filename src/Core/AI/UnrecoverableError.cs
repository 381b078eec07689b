using System;
using Telmeria.Sysatia.Interface.Exceptions;

namespace Telmeria.Sysatia.Sync.AI
{
    /// <summary>
    /// An error that retrying the change cannot mend: the change is given up at once.
    /// </summary>
    internal class UnrecoverableError : Exception
    {
        public UnrecoverableError(string message) : base(message) { }

        public UnrecoverableError(string message, string detail, Exception inner) : base(message + ": " + detail, inner) { }

        public UnrecoverableError(StorageError error) : base(error.Message, error) { }
    }
}
