/*
 * Thumbnail tests: each uploaded PNG or JPEG image gets three JPEG thumbnails in a
 * .thumbnails.sysatia folder beside it, on the remote side only, and an unreadable image is still
 * uploaded without any. Image draws a 400×300 picture in a given format, and SizeOf asserts that a
 * thumbnail is a JPEG and returns its size.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;
using File = System.IO.File;

namespace Telmeria.Sysatia.Tests
{
    public class ThumbnailTests : ModelTest
    {
        /// <summary>
        /// The parent folder is created first because saving the bitmap needs it. The 400×300 size
        /// gives a 4:3 ratio.
        /// </summary>
        private void Image(string path, ImageFormat format)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var image = new Bitmap(400, 300))
            {
                using (var graphics = Graphics.FromImage(image))
                    graphics.FillEllipse(Brushes.Red, 50, 50, 300, 200);
                image.Save(path, format);
            }
        }

        private static Size SizeOf(string jpeg)
        {
            using (var image = System.Drawing.Image.FromFile(jpeg))
            {
                Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
                return image.Size;
            }
        }

        [Fact]
        public void UploadedImagesGetThreeThumbnails()
        {
            Image(Local("pics/a.png"), ImageFormat.Png);
            Image(Local("b.jpg"), ImageFormat.Jpeg);
            Write(Local("pics/note.txt"), "not an image");
            Login();
            Sync();
            WaitFor(() => File.Exists(Remote(".thumbnails.sysatia/b.jpg.large.jpg")) && File.Exists(Remote("pics/.thumbnails.sysatia/a.png.large.jpg")));

            foreach (var thumbs in new[] { "pics/.thumbnails.sysatia/a.png", ".thumbnails.sysatia/b.jpg" })
            {
                WaitFor(() => File.Exists(Remote(thumbs + ".small.jpg")) && File.Exists(Remote(thumbs + ".medium.jpg")));
                // Thumbnails keep the 4:3 ratio: 400×300 scaled to widths of 48, 96 and 120 gives
                // heights of 36, 72 and 90.
                Assert.Equal(new Size(48, 36), SizeOf(Remote(thumbs + ".small.jpg")));
                Assert.Equal(new Size(96, 72), SizeOf(Remote(thumbs + ".medium.jpg")));
                Assert.Equal(new Size(120, 90), SizeOf(Remote(thumbs + ".large.jpg")));
            }
            // Seven remote .jpg files: six thumbnails plus b.jpg itself, hence minus one. The text
            // file produces none.
            Assert.Equal(6, Directory.GetFiles(Remote(""), "*.jpg", SearchOption.AllDirectories).Length - 1);
            // Thumbnails exist only remotely and are not written into the local folder.
            Assert.False(File.Exists(Local(".thumbnails.sysatia/b.jpg.small.jpg")));
        }

        [Fact]
        public void ABrokenImageIsUploadedWithoutThumbnails()
        {
            Write(Local("broken.png"), "not really a png");
            Login();
            Sync();
            WaitFor(() => File.Exists(Remote("broken.png")));
            // Even after a second Sync, no thumbnail folder is created for the unreadable image.
            Sync();
            Assert.False(Directory.Exists(Remote(".thumbnails.sysatia")));
        }
    }
}
