/*
 * The first two tests put files in the local folder and in remote storage, run synchronization
 * passes, and check which files crossed. Temporary part files, thumbnail folders and a user
 * "*.log" filter stay on their own side, and the filter is still there after reconnecting. With
 * the upload and download strategies set to Drop and the delete strategies set to ask, no new file
 * or deletion is carried across. The last test checks RelativePathFilter glob matching directly,
 * including after a JSON round trip.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Telmeria.Sysatia.Sync;
using Telmeria.Sysatia.Sync.AI;
using Telmeria.Sysatia.Sync.Miscellaneous;
using Xunit;
using File = System.IO.File;

namespace Telmeria.Sysatia.Tests
{
    public class FilterTests : ModelTest
    {
        [Fact]
        public void TempFilesThumbnailsAndUserFiltersStayOutBothWays()
        {
            foreach (var path in new[] { ".telmeria.part.1", "d/.telmeria.part.2", ".thumbnails.sysatia/a.jpg", "d/.thumbnails.sysatia/b.jpg", "mine.log" })
                Write(Local(path), "local");
            foreach (var path in new[] { ".telmeria.part.3", "e/.telmeria.part.4", ".thumbnails.sysatia/c.jpg", "e/.thumbnails.sysatia/d.jpg", "theirs.log" })
                Write(Remote(path), "remote");
            // kept.txt gives WaitFor a file that must cross, and creates the d and e folders
            // checked below.
            Write(Local("d/kept.txt"), "kept");
            Write(Remote("e/kept.txt"), "kept");
            Login();
            // The filter is saved after the login but before the first pass.
            FilterHandler.Instance.UserFilters.Add(new RelativePathFilter("*.log"));
            FilterHandler.Instance.SaveUserFilters();
            Sync();
            WaitFor(() => File.Exists(Remote("d/kept.txt")) && File.Exists(Local("e/kept.txt")));
            // A second pass gives any late transfer a chance to show up before the asserts.
            Sync();

            // Only kept.txt crossed out of each folder. The part file and the thumbnail folder
            // stayed behind.
            Assert.Equal(new[] { "kept.txt" }, Directory.GetFiles(Remote("d")).Select(Path.GetFileName));
            Assert.Equal(new[] { "kept.txt" }, Directory.GetFiles(Local("e")).Select(Path.GetFileName));
            Assert.False(File.Exists(Local(".thumbnails.sysatia/c.jpg")) || File.Exists(Remote(".thumbnails.sysatia/a.jpg")));
            Assert.False(File.Exists(Local("theirs.log")) || File.Exists(Remote("mine.log")) || File.Exists(Remote(".telmeria.part.1")) || File.Exists(Local(".telmeria.part.3")));

            M.Disconnect();
            Login(newFolder: false);
            // After the reconnect the filters are read from the folder's Filters JSON. Matching a
            // deep path shows "*.log" is not anchored at the top.
            var saved = JsonConvert.DeserializeObject<List<RelativePathFilter>>(M.PathController.GetSynchronizedDirByName().Filters);
            Assert.True(saved.Single().IsMatch("deep/down/x.log"));
        }

        [Fact]
        public void AFolderThatDoesNotAllowAnActionDropsIt()
        {
            Write(Local("deleted-here.txt"), "1");
            Write(Remote("deleted-there.txt"), "2");
            Login();
            Sync();
            // The first pass puts both files on both sides before the strategies change.
            WaitFor(() => File.Exists(Remote("deleted-here.txt")) && File.Exists(Local("deleted-there.txt")));
            var sync = M.PathController.GetSynchronizedDirByName();
            // These strategies apply only to changes found after this point.
            sync.UploadStrategy = sync.DownloadStrategy = SynchronizedDir.ActionStrategy.Drop;
            sync.LocalDeleteStrategy = SynchronizedDir.ActionStrategy.AskBefore;
            sync.RemoteDeleteStrategy = SynchronizedDir.ActionStrategy.AskBeforeOverwrite;

            Write(Local("new-here.txt"), "3");
            Write(Remote("new-there.txt"), "4");
            File.Delete(Local("deleted-here.txt"));
            File.Delete(Remote("deleted-there.txt"));
            Sync();
            Sync();
            Assert.False(File.Exists(Remote("new-here.txt")));
            Assert.False(File.Exists(Local("new-there.txt")));
            // The deletes on each side were not carried out, so both files are still on the other
            // side.
            Assert.True(File.Exists(Remote("deleted-here.txt")));
            Assert.True(File.Exists(Local("deleted-there.txt")));
        }

        [Fact]
        public void GlobsMatchAtTheTopAndDeeper()
        {
            var temp = new RelativePathFilter("*/.telmeria*");
            Assert.True(temp.IsMatch(".telmeria.part.1"));
            Assert.True(temp.IsMatch("a/b/.telmeria.part.1"));
            Assert.False(temp.IsMatch("a/b.telmeria"));

            var thumbs = new RelativePathFilter("*/.thumbnails.sysatia/*");
            Assert.True(thumbs.IsMatch(".thumbnails.sysatia"));
            Assert.True(thumbs.IsMatch(".thumbnails.sysatia/x.jpg"));
            Assert.True(thumbs.IsMatch("a/.thumbnails.sysatia"));
            Assert.True(thumbs.IsMatch("a/.thumbnails.sysatia/x.jpg"));
            Assert.False(thumbs.IsMatch("a/thumbnails.sysatia/x.jpg"));
            Assert.False(thumbs.IsMatch(".thumbnails.sysatia2/x.jpg"));

            var one = JsonConvert.DeserializeObject<List<RelativePathFilter>>(JsonConvert.SerializeObject(new List<RelativePathFilter> { new RelativePathFilter("docs/file?.txt") }))[0];
            Assert.True(one.IsMatch("docs/file1.txt"));
            Assert.False(one.IsMatch("docs/file12.txt"));
            Assert.False(one.IsMatch("other/docs/file1.txt"));

            Assert.False(new RelativePathFilter("").IsMatch(""));
            Assert.False(new RelativePathFilter("*/").IsMatch(""));
        }
    }
}
