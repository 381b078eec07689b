/*
 * Holds the session's pause flag, identifiers and connection flag, which Reset clears back to
 * false, null and false.
 */
using Telmeria.Sysatia.Sync.Miscellaneous;

namespace Telmeria.Sysatia.Sync.Option
{
    /// <summary>
    /// The options of the logged-in session.
    /// </summary>
    public class Option
    {
        public bool IsPaused { get; set; }

        public Identifiers Identifiers { get; set; }

        public bool IsConnected { get; set; }

        public void Reset()
        {
            IsPaused = false;
            Identifiers = null;
            IsConnected = false;
        }
    }
}
