/*
 * Event data that carries one Change, which is exposed read-only through What once constructed.
 */
using System;
using Telmeria.Sysatia.Sync;

namespace Telmeria.Sysatia.Sync.AI
{
    internal class ChangeEventArgs : EventArgs
    {
        public ChangeEventArgs(Change c)
        {
            What = c;
        }
        public Change What
        {
            get;
            private set;
        }
    }
}
