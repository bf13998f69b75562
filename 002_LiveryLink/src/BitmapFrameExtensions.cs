using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LiveryLink.Core;

namespace LiveryLink;

public static class BitmapFrameExtensions {
    /// <summary>
    /// Returns null for a null source, a source that is not a BitmapFrame, or a failed encode.
    /// </summary>
    public static LiveryImage ToLiveryImage(this ImageSource imageSource, ImageType type = default) {
        if (imageSource is null) {
            return null;
        }

        if (imageSource is not BitmapFrame bitmapFrame) {
            return null;
        }

        try {
            // Need to save to a supporting encoder, like png.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(bitmapFrame);

            using var stream = new MemoryStream();
            encoder.Save(stream);
            // The pixels are always PNG-encoded; 32 bits per pixel is taken as having alpha and
            // gets the ".png" extension, anything else ".jpg".
            return new(type, stream.ToArray(), bitmapFrame.Format.BitsPerPixel == 32 ? ".png" : ".jpg");
        } catch {
            return null;
        }
    }
}
