/*
 * Checks that publishing a synchronized file is idempotent and survives a reconnect. A second
 * Publish keeps the same URL and reports AlreadyPublished, and a second Unpublish reports
 * NotPublished. Events from both sides of the disconnect go into one list, and the order of that
 * list is checked at the end.
 */
using System.Collections.Generic;
using Telmeria.Sysatia.Sync;
using Telmeria.Sysatia.Sync.AI;
using Xunit;
using File = System.IO.File;

namespace Telmeria.Sysatia.Tests
{
    public class PublicationTests : ModelTest
    {
        [Fact]
        public void ASynchronizedFileIsPublishedAndUnpublishedOnce()
        {
            Write(Local("shared.txt"), "for everyone");
            Login();
            Sync();
            WaitFor(() => File.Exists(Remote("shared.txt")));
            var kinds = new List<Publication.PublicationEventKind>();
            M.Publication.PublicationEvent += (s, e) => kinds.Add(e.Kind);
            // The same file object is used before and after the reconnect.
            var file = M.PathController.GetFile(Local("shared.txt"));

            M.Publication.Publish(file);
            Assert.True(M.Publication.IsPublished(file));
            var url = M.Publication.GetPublishUrl(file);
            Assert.StartsWith("https://", url);
            M.Publication.Publish(file);
            Assert.Equal(url, M.Publication.GetPublishUrl(file));

            M.Disconnect();
            // With newFolder false, the same folder is reused, so the file's publication is
            // expected to be restored with the same URL.
            Login(newFolder: false);
            WaitFor(() => M.Publication.IsPublished(file));
            Assert.Equal(url, M.Publication.GetPublishUrl(file));
            // Handler attached again after reconnecting; the expected list holds each later event
            // once, so only one handler is expected to see them.
            M.Publication.PublicationEvent += (s, e) => kinds.Add(e.Kind);

            M.Publication.Unpublish(file);
            Assert.False(M.Publication.IsPublished(file));
            M.Publication.Unpublish(file);
            // Published and AlreadyPublished come from the two Publish calls, and Unpublished and
            // NotPublished from the two Unpublish calls.
            Assert.Equal(new List<Publication.PublicationEventKind> { Publication.PublicationEventKind.Published, Publication.PublicationEventKind.AlreadyPublished,
                Publication.PublicationEventKind.Unpublished, Publication.PublicationEventKind.NotPublished }, kinds);
        }
    }
}
