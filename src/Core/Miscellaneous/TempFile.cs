/*
 * Writes a download-style file through a hidden temporary file in the target's directory, then
 * swaps it into place.
 */
using System;
using System.IO;

namespace Telmeria.Sysatia.Sync.Miscellaneous {
   using File = System.IO.File;

   internal class TempFile : IDisposable {
      public readonly string FinalName;
      public readonly string TempName;

      public TempFile(string finalName) {
         FinalName = finalName;
         // The temporary file sits beside the final name, so the later move stays within one
         // directory.
         TempName = Path.Combine(Path.GetDirectoryName(finalName), ".telmeria.part." + Guid.NewGuid());
         Stream = File.Create(TempName);
      }

      public Stream Stream { get; private set; }

      ~TempFile() {
         Dispose();
      }

      /// <summary>
      /// Closes the stream if still open and deletes any leftover temporary file; after a move
      /// nothing remains to delete. Delete failures are logged, not thrown.
      /// </summary>
      public void Dispose() {
         if (Stream != null) {
            Stream.Close();
         }
         if (File.Exists(TempName)) {
            try {
               File.Delete(TempName);
            }
            catch (IOException) {
               Utility.Log.Main.Warn("Cannot delete temporary file {0}, probably still in use for some reason.",
                                     TempName);
            }
            catch (Exception e) {
               Utility.Log.Main.Warn("Cannot delete temporary file {0} for unknown reason: {1}", TempName, e);
            }
         }
      }

      /// <summary>
      /// Callable once: the stream is nulled, so a second call throws. Any existing destination is
      /// deleted before the move.
      /// </summary>
      public void MoveToDestination() {
         if (Stream == null) {
            throw new InvalidOperationException("temp file already moved to its destination");
         }

         Stream.Close();
         Stream = null;
         if (File.Exists(FinalName)) {
            File.Delete(FinalName);
         }
         File.Move(TempName, FinalName);
      }
   }
}
