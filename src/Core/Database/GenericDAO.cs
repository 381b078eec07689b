using System.Text.RegularExpressions;
using PetaPoco;

namespace Telmeria.Sysatia.Sync.Database
{
    /// <summary>
    /// Base of the objects stored in the local database.
    /// </summary>
    public abstract class GenericDAO
    {
        [Column]
        public long? Id { get; set; }

        public bool IsSaved
        {
            get { return Id.HasValue; }
        }

        public void Save()
        {
            Model.Instance.DBHandler.Update(this);
        }

        /// <summary>
        /// Pattern for a LIKE ... ESCAPE '\' matching everything starting with prefix.
        /// </summary>
        public static string LikePrefix(string prefix)
        {
            return Regex.Replace(prefix, @"[\\%_]", @"\$0") + "%";
        }
    }
}
