namespace Garviro.CC
{
    using System;
    using System.Linq;
    using System.Web;
    using System.Windows.Controls;
    using System.Windows.Media.Imaging;
    using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt;
    using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;
    using Microsoft.FSharp.Core;

    /// <summary>
    /// Provides <see cref="HtmlContentProvider" /> images.
    /// </summary>
    public class HtmlContentWithImagesProvider : HtmlContentProvider {
        public HtmlContentWithImagesProvider(string htmlSnippet) : base(htmlSnippet) {
        }

        // Public Methods ---------------------------------------------------------------------
        // Gets an image from a URL or embedded resource image path.
        public override Image GetImage(string source) {
            // Any failure while decoding the source, building the Uri or creating the bitmap is
            // caught below, so a bad source never throws out to the tooltip.
            try {
                // The source arrives HTML-encoded, so entities such as &amp; must be decoded
                // before it can parse as a Uri.
                var realsrc = HttpUtility.HtmlDecode(source);
                var image = new Image();
                image.Source = new BitmapImage(new Uri(realsrc));
                // Stretch None shows the image at its own pixel size, only clipped by the 200 by
                // 200 limit.
                image.Stretch = System.Windows.Media.Stretch.None;
                image.MaxHeight = 200;
                image.MaxWidth = 200;
                return image;
            }
            catch (Exception ex) {
                // The failure is logged and null is returned, so the tooltip is shown without the
                // image.
                Garviro.Utilities.Logging.debug(String.Format("Image Error {0}", ex.Message));
                return null;
            }
        } // GetImage
    } // HtmlContentWithImagesProvider
} // Garviro
