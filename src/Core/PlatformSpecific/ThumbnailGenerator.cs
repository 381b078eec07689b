/*
 * Recognises images by file extension and writes a JPEG thumbnail scaled to fit inside a width by
 * height box, keeping the aspect ratio.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Telmeria.Sysatia.Sync.Library.Interface.PlatformSpecific
{
    public interface IThumbnailGenrator
    {
        bool IsImage(string path);
        void GenerateThumbnail(string source, Stream destination, int width, int height);
    }

    /// <summary>
    /// JPEG thumbnails through System.Drawing.
    /// </summary>
    internal class ThumbnailGenerator : IThumbnailGenrator
    {
        private static readonly string[] _extensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp" };

        public bool IsImage(string path)
        {
            // Lowering the case makes ".JPG" match; a path without an extension gives an empty
            // string and is not an image.
            return _extensions.Contains(Path.GetExtension(path).ToLowerInvariant());
        }

        public void GenerateThumbnail(string source, Stream destination, int width, int height)
        {
            using (var image = Image.FromFile(source))
            {
                // The smaller ratio wins: 800x600 into 200x200 gives min(0.25, 0.333) = 0.25, so
                // 200x150; a 100x50 image gives scale 2 and is enlarged to 200x100.
                double scale = Math.Min((double)width / image.Width, (double)height / image.Height);
                // Max(1) keeps a very thin image from rounding to a zero size, which Bitmap
                // rejects.
                using (var thumbnail = new Bitmap(Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale))))
                {
                    using (var graphics = Graphics.FromImage(thumbnail))
                        graphics.DrawImage(image, 0, 0, thumbnail.Width, thumbnail.Height);
                    thumbnail.Save(destination, ImageFormat.Jpeg);
                }
            }
        }
    }
}
