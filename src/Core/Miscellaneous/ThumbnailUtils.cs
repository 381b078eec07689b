/*
 * Builds thumbnail paths and writes thumbnails in three sizes through the platform's thumbnail
 * generator. ThumbnailPaths puts them in a .thumbnails.sysatia folder next to the file, and
 * GenerateThumb writes one size chosen by ThumbnailKind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Telmeria.Sysatia.Sync.Library.Interface.PlatformSpecific;

namespace Telmeria.Sysatia.Sync.Miscellaneous {
   using File = System.IO.File;

#pragma warning disable
    internal class ThumbnailUtils {
      public const string THUMBNAIL_DIR = ".thumbnails.sysatia";

      #region sizes
      /// <summary>
      /// The values are indices into THUMBNAIL_FORMATS, so Small, Medium and Large give 48x48,
      /// 96x96 and 130x90. This order must match the suffixes in ThumbnailPaths.
      /// </summary>
      public enum ThumbnailKind {
         Small = 0,
         Medium,
         Large
      };

      private struct ThumbSize {
         public readonly int Width;
         public readonly int Height;

         public ThumbSize(int w, int h) {
            Width = w;
            Height = h;
         }
      }

      private static ThumbSize[] THUMBNAIL_FORMATS = new[] {
         new ThumbSize(48, 48),
         new ThumbSize(96, 96),
         new ThumbSize(130, 90)
      };
      #endregion

      private static readonly IThumbnailGenrator ThumbnailGenerator = PlatformManager.Instance.ThumbnailGenerator;
      #pragma warning enable

      /// <summary>
      ///    Tells whether the given source file is an image
      /// </summary>
      /// <param name="source">image</param>
      public static bool IsImage(string source) => ThumbnailGenerator.IsImage(source);

      /// <summary>
      /// Inserts the thumbnail folder between the parent and the last path element. If the split
      /// gives "photos" and "cat.png", the base is Combine("photos",
      /// ".thumbnails.sysatia/cat.png"), and ".small.jpg" and the other suffixes are appended to
      /// it.
      /// </summary>
      public static List<string> ThumbnailPaths(string relativePath) {
         var pathParts = RootPathController.SplitLastElement(relativePath);
         var thumbsBase = RootPathController.Combine(pathParts.Item1, THUMBNAIL_DIR + "/" + pathParts.Item2);
         return new List<string> {thumbsBase + ".small.jpg", thumbsBase + ".medium.jpg", thumbsBase + ".large.jpg"};
      }
      /// <summary>
      ///    Generate the thumbnail and store it at specified dest
      /// </summary>
      /// <param name="source">path to local file</param>
      /// <param name="destination">path to local destination</param>
      /// <param name="kind">size</param>
      /// <returns>Returns <code>true</code> if success <code>false</code> otherwise</returns>
      public static bool GenerateThumb(string source, string destination, ThumbnailKind kind) {
         // An out-of-range kind or any generator or file error is logged and reported as false
         // rather than thrown.
         try {
            var thumbSize = THUMBNAIL_FORMATS[(int) kind];
            using (FileStream writer = File.Create(destination)) {
               ThumbnailGenerator.GenerateThumbnail(source, writer, thumbSize.Width,
                                                    thumbSize.Height);
            }
            return true;
         }
         catch (Exception e) {
            Utility.Log.Main.Error("Got error while generating thumbs for {0}: {1}", source, e);
         }
         return false;
      }
   }
#pragma warning restore
}
