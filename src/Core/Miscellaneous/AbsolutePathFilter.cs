/*
 * Matches a change by its full local path against the inherited pattern, adding a trailing '/' for
 * folder patterns; bare paths never match.
 */
namespace Telmeria.Sysatia.Sync.Miscellaneous {
   public sealed class AbsolutePathFilter : RelativePathFilter {
      public AbsolutePathFilter(string globPatt) : base(globPatt) { }

      public override bool IsMatch(Change c) {
         var path = c.File.LocalPath;
         if (FolderPattern) {
            path += '/';
         }

         return Filter.IsMatch(path);
      }

      public override bool IsMatch(string path) => false;
   }
}
