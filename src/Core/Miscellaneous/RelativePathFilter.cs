using System.Text.RegularExpressions;

namespace Telmeria.Sysatia.Sync.Miscellaneous {
   public interface IChangeFilter {
      bool IsMatch(Change c);
      bool IsMatch(string path);
   }

   /// <summary>
   ///    A glob on the path relative to the synchronized folder: '*' is any run of characters, '?' one.
   ///    The path is matched as "/path", so that "*/name" matches at the top and at any depth; for a
   ///    pattern ending in "/*", the folder itself matches too.
   /// </summary>
   public class RelativePathFilter : IChangeFilter {
      public RelativePathFilter(string globPatt) {
         GlobPatt = globPatt;
         FolderPattern = globPatt.EndsWith("/*");
         // Escaping comes first, and only the escaped '*' and '?' are turned back into wildcards.
         // The anchors make the whole path have to match.
         Filter = new Regex("^" + Regex.Escape(globPatt).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
      }

      public string GlobPatt { get; private set; }

      protected Regex Filter { get; private set; }

      protected bool FolderPattern { get; private set; }

      public virtual bool IsMatch(Change c) => IsMatch(c.File.RelativePath);

      public virtual bool IsMatch(string path) {
         if (path.Length == 0)
            return false; // never the synchronized folder itself
         path = "/" + path;
         return Filter.IsMatch(path) || Filter.IsMatch(path.Substring(1)) || (FolderPattern && (Filter.IsMatch(path + "/") || Filter.IsMatch(path.Substring(1) + "/")));
      }
   }
}
