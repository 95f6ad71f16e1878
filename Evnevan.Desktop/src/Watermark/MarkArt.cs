/*
 * Supplies the watermark artwork as one frozen WPF geometry. Build parses the emblem and wordmark
 * path strings, cuts the notch out of the emblem, and scales and shifts the emblem into the
 * wordmark's coordinate space. It then groups both shapes. Ink gives the bounding box of the
 * result, and Aspect is derived from that box for callers that need to size the mark.
 */
using System.Windows;
using System.Windows.Media;

namespace Evnevan.Desktop.Watermark;

internal static class MarkArt
{
    /// <summary>
    /// The notch below is subtracted from this outline, so the two paths must stay in the same
    /// coordinate space.
    /// </summary>
    internal const string MarkV = "M52 68h43l33 80 33-80h43l-76 148z";
    internal const string MarkNotch = "M109 121l19 45 19-45-19 24z";

    internal const string Wordmark = "evnevan";
    internal const string WordmarkPath =
        "M137.41,36.52L147.45,36.52 154.83,58.49C155.43,60.27 155.96,62.07 156.43,63.88 156.9,65.68 157.37,67.5 157.82,69.33 158.26,67.5 158.7,65.68 159.16,63.88 159.62,62.07 160.15,60.27 160.75,58.49L168.09,36.52 178.06,36.52 162.96,76.92 152.44,76.92 137.41,36.52ZM198.1,43.39C195.23,43.39 192.96,44.31 191.29,46.15 189.61,47.99 188.67,50.26 188.45,52.96L207.38,52.96C207.09,50.07 206.17,47.75 204.62,46.01 203.07,44.26 200.89,43.39 198.1,43.39ZM198.06,36.02C201.34,36.02 204.38,36.73 207.19,38.17 209.99,39.6 212.25,41.82 213.96,44.81 215.67,47.81 216.53,51.67 216.53,56.4L216.53,59.36 188.41,59.36C188.53,62.95 189.54,65.68 191.43,67.56 193.32,69.44 195.77,70.38 198.78,70.38 200.86,70.38 202.63,69.93 204.11,69.04 205.6,68.15 206.65,66.85 207.28,65.14L215.91,66.91C214.95,70.16 212.95,72.78 209.93,74.77 206.91,76.76 203.16,77.75 198.68,77.75 194.6,77.75 191.11,76.89 188.18,75.18 185.25,73.47 183,71.07 181.42,67.96 179.84,64.85 179.06,61.19 179.06,56.97 179.06,52.83 179.83,49.19 181.39,46.04 182.94,42.9 185.14,40.44 188,38.67 190.85,36.9 194.21,36.02 198.06,36.02ZM222.36,23.08L231.76,23.08 231.76,76.92 222.36,76.92 222.36,23.08ZM239.51,36.52L248.9,36.52 248.9,76.92 239.51,76.92 239.51,36.52ZM244.21,20.52C245.72,20.52 247.02,21.02 248.09,22.02 249.16,23.01 249.7,24.23 249.7,25.65 249.7,27.09 249.16,28.31 248.09,29.31 247.02,30.31 245.72,30.81 244.21,30.81 242.71,30.81 241.43,30.31 240.36,29.31 239.29,28.31 238.75,27.09 238.75,25.65 238.75,24.23 239.29,23.01 240.36,22.02 241.43,21.02 242.71,20.52 244.21,20.52ZM278.16,36.02C282.32,36.02 285.66,37.34 288.18,39.99 290.7,42.64 291.96,46.39 291.96,51.23L291.96,76.92 282.56,76.92 282.56,52.67C282.56,49.98 281.86,47.86 280.47,46.31 279.07,44.77 277.14,44 274.69,44 272.18,44 270.12,44.81 268.49,46.42 266.86,48.04 266.05,50.31 266.05,53.25L266.05,76.92 256.66,76.92 256.66,36.52 265.54,36.52 265.65,44.58C268.06,38.87 272.23,36.02 278.16,36.02Z";

    /// <summary>
    /// Width over height of the ink box, for example 289.46 / 92.5 ≈ 3.13. It is evaluated on each
    /// read, so it always uses the Ink rectangle below.
    /// </summary>
    internal static double Aspect => Ink.Width / Ink.Height;

    internal static Geometry Build()
    {
        // The transform scales by 0.625 and then shifts by (-30, -38.75). For example, the
        // emblem's start point (52, 68) becomes (32.5 - 30, 42.5 - 38.75) = (2.5, 3.75), which is
        // the origin of Ink. Combine applies the transform to the excluded result, so the notch is
        // cut before scaling.
        var transform = new MatrixTransform(new Matrix(0.625d, 0, 0, 0.625d, -30d, -38.75d));
        var mark = Geometry.Combine(
            Geometry.Parse(MarkV),
            Geometry.Parse(MarkNotch),
            GeometryCombineMode.Exclude,
            transform);
        var wordmark = Geometry.Parse(WordmarkPath);

        // With EvenOdd, any region where the two children overlap is left unfilled rather than
        // filled twice.
        var combined = new GeometryGroup { FillRule = FillRule.EvenOdd };
        combined.Children.Add(mark);
        combined.Children.Add(wordmark);
        // Freezing makes the geometry immutable, so it can be shared and used off the thread that
        // built it. Any later attempt to modify it throws.
        combined.Freeze();
        return combined;
    }

    /// <summary>
    /// Bounding box of the combined emblem and wordmark after the transform. It must be updated if
    /// the paths or the matrix change.
    /// </summary>
    internal static readonly Rect Ink = new(2.5d, 3.75d, 289.46d, 92.5d);
    private const double ViewX = 48d;
    private const double ViewY = 62d;
    private const double ViewSize = 160d;
    internal const double GlowRoom = 34d;
}
