using System.Collections.Generic;
using System.Net;
using System.Xml;
using System.Xml.Serialization;
using Telmeria.Utility;

namespace Telmeria.Sysatia.Sync.Miscellaneous {
   [XmlType("ClickableArea")]
   public class ClickableArea {
      public ClickableArea() { }

      public ClickableArea(uint topLeftX, uint topLeftY, uint bottomRightX, uint bottomRightY, string url) {
         this.TopLeftX = topLeftX;
         this.TopLeftY = topLeftY;
         this.BottomRightX = bottomRightX;
         this.BottomRightY = bottomRightY;
         this.Url = url;
      }

      /// <summary>
      ///    Get the x coordonate of the top left point of the area
      /// </summary>
      public uint TopLeftX { get; set; }
      /// <summary>
      ///    Get the y coordonate of the top left point of the area
      /// </summary>
      public uint TopLeftY { get; set; }
      /// <summary>
      ///    Get the x coordonate of the bottom right point of the area
      /// </summary>
      public uint BottomRightX { get; set; }
      /// <summary>
      ///    Get the y coordonate of the bottom right point of the area
      /// </summary>
      public uint BottomRightY { get; set; }
      /// <summary>
      ///    Get the url of the area
      /// </summary>
      public string Url;
   }

   [XmlType("Image")]
   public class SlideshowImage {
      public List<ClickableArea> ClickableAreas;

      public SlideshowImage() {
         Time = 10;
         ClickableAreas = null;
      }

      public SlideshowImage(string url, uint time = 10, List<ClickableArea> clickableAreas = null) {
         Url = url;
         Time = time;
         ClickableAreas = clickableAreas;
      }

      /// <summary>
      ///    Get the url of the image (remote or local)
      /// </summary>
      public string Url { get; set; }

      /// <summary>
      ///    Get the time of apparation of the image (in seconds)
      /// </summary>
      public uint Time { get; set; }
   }

   [XmlType("Slideshow")]
   public class SlideshowManifest {
      public SlideshowManifest() { }

      public SlideshowManifest(List<SlideshowImage> images) {
         this.Images = images;
      }

      /// <summary>
      ///    Get a list of SlideshowImages
      /// </summary>
      public List<SlideshowImage> Images { get; set; }

      /// <summary>
      ///    Fetch the content of the slideshow manifest at the given url and deserialize it
      /// </summary>
      public static SlideshowManifest Fetch(System.Uri slideshowUrl) {
         if (slideshowUrl == null) {
            return null;
         }

         var serializer = new XmlSerializer(typeof(SlideshowManifest));

         WebRequest req = WebRequest.Create(slideshowUrl);
         using (var response = req.GetResponse()) {
            using (var stream = response.GetResponseStream()) {
               var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
               using (var reader = XmlReader.Create(stream, settings)) {
                  return serializer.Deserialize(reader) as SlideshowManifest;
               }
            }
         }
      }
   }
}
