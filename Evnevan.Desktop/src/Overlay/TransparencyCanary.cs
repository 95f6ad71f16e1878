using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Evnevan.Desktop.Overlay;

/// <summary>
/// Finds out from a captured frame whether a transparent page really blends: the probe page paints
/// one opaque block in the middle of a transparent body, so a painted frame shows the block, and
/// the corner shows whether the body came through clear or filled.
/// </summary>
internal static class TransparencyCanary
{
    internal enum Verdict { Opaque, NotPainted, Blended }

    /// <summary>Loaded with NavigateToString, so it needs no host mapping.</summary>
    internal const string ProbePage =
        "<!DOCTYPE html><html><head><style>html,body{margin:0;height:100%;background:transparent}" +
        "div{position:fixed;left:25%;top:25%;width:50%;height:50%;background:#ff00ff}</style></head>" +
        "<body><div></div></body></html>";

    internal static Verdict Judge(Stream png)
    {
        BitmapSource frame;
        try { frame = new PngBitmapDecoder(png, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0]; }
        catch (Exception error) when (error is NotSupportedException or FileFormatException or IOException or ArgumentException)
        { return Verdict.NotPainted; }
        if (frame.PixelWidth < 4 || frame.PixelHeight < 4) return Verdict.NotPainted;
        var pixels = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
        // Blue, green, red, alpha of one pixel.
        byte[] Pixel(int x, int y)
        {
            var bytes = new byte[4];
            pixels.CopyPixels(new System.Windows.Int32Rect(x, y, 1, 1), bytes, 4, 0);
            return bytes;
        }
        var middle = Pixel(pixels.PixelWidth / 2, pixels.PixelHeight / 2);
        if (middle[3] < 250 || middle[2] < 200 || middle[1] > 60 || middle[0] < 200) return Verdict.NotPainted;
        return Pixel(1, 1)[3] == 0 ? Verdict.Blended : Verdict.Opaque;
    }
}
