/*
 * Constant user-facing texts and file-name patterns; the ones holding {0}-style placeholders are
 * composite format strings meant for string.Format.
 */
namespace Telmeria.Sysatia.Sync
{
    /// <summary>
    /// The texts shown to the user.
    /// </summary>
    public static class Translations
    {
        public const string APP_NAME = "sysaTia";
        public const string AUTHENTICATING = "Authenticating...";
        public const string AUTHENTICATION_SUCCEEDED = "Authentication succeeded";
        public const string AUTHENTICATION_FAILURE = "Authentication failed";
        /// <summary>
        /// {0} takes the name to greet.
        /// </summary>
        public const string WELCOME = "Welcome {0}!";
        public const string FIRST_LOGIN = "Your folder is now synchronized with sysaTia.";
        public const string DISCONNECTED = "Disconnected.";
        public const string VERSION_ERROR = "This version can no longer connect to sysaTia, please update it.";
        public const string IDENT_READ_ERROR = "Your saved identifiers cannot be read, please log in again.";
        public const string SYNCFOLDER_NOT_FOUND = "The synchronized folder cannot be found.";
        /// <summary>
        /// {0} takes the file's path or name.
        /// </summary>
        public const string FILE_NOT_EXISTS = "The file {0} does not exist.";
        public const string BYTE_UNIT = "B";

        public const string INDEX_TOO_LONG = "The path is too long.";
        public const string INDEX_ILLEGAL_NAME = "The name is not allowed.";
        public const string INDEX_UNAUTHORIZED = "Access denied.";

        // Conflict names: {0} name, {1} kind, {2} date, then {3} extension, or {3} counter and {4} extension.
        public const string CONFLICT_FIRST_PATT = "{0} ({1} {2}){3}";
        /// <summary>
        /// With name "report", kind "conflict", date text d, counter 2 and extension ".txt", this
        /// gives "report (conflict d 2).txt"; the first pattern drops the counter.
        /// </summary>
        public const string CONFLICT_OTHER_PATT = "{0} ({1} {2} {3}){4}";
        /// <summary>
        /// Hyphens stand in for colons in the time, so the text can sit in a file name on systems
        /// that forbid colons.
        /// </summary>
        public const string CONFLICT_DATE_FMT = "yyyy-MM-dd HH-mm-ss";
        public const string CONFLICT_KIND_CHANGE = "conflict";
        public const string CONFLICT_KIND_CASE = "case conflict";
        public const string CONFLICT_KIND_NAME = "name conflict";
    }
}
