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
            // The pixels are always PNG-encoded, so the extension is ".png".
            return new(type, stream.ToArray(), ".png");
        } catch {
            return null;
        }
    }

    /// <summary>
    /// The image as an ImageSource, the reverse of ToLiveryImage; null when it cannot be decoded.
    /// </summary>
    public static ImageSource ToBitmap(this LiveryImage image) {
        try {
            using var stream = new MemoryStream(image.Bytes);
            var frame = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            frame.Freeze();
            return frame;
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Scales the image so its longer side is at most maxSize, in the format it came in.
    /// </summary>
    public static byte[] ResizeImage(this byte[] bytes, int maxSize) {
        using var input = new MemoryStream(bytes);
        var decoder = BitmapDecoder.Create(input, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        var frame = decoder.Frames[0];
        var longest = Math.Max(frame.PixelWidth, frame.PixelHeight);
        if (longest <= maxSize) {
            return bytes;
        }

        var scale = (double)maxSize / longest;
        var encoder = BitmapEncoder.Create(decoder.CodecInfo.ContainerFormat);
        encoder.Frames.Add(BitmapFrame.Create(new TransformedBitmap(frame, new ScaleTransform(scale, scale))));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }
}
