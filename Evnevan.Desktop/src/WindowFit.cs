using System.Windows;

namespace Evnevan.Desktop;

internal static class WindowFit
{
    /// <summary>
    /// Work area is in device pixels. Dividing by the DPI scale gives DIPs, floored and capped at
    /// the design size. Example: 1366x728 at 1.25 gives 1092x582.
    /// </summary>
    internal static Size Minimum(Size design, Int32Rect workArea, DpiScale scale) => new(
        Math.Min(design.Width, Math.Floor(workArea.Width / scale.DpiScaleX)),
        Math.Min(design.Height, Math.Floor(workArea.Height / scale.DpiScaleY)));

    internal static Int32Rect Place(Int32Rect window, Int32Rect workArea, bool firstShow)
    {
        // An empty work area, or a window already fully inside it, leaves the window unchanged.
        if (workArea.Width <= 0 || workArea.Height <= 0 || Contains(workArea, window))
        {
            return window;
        }

        var width = Math.Min(window.Width, workArea.Width);
        var height = Math.Min(window.Height, workArea.Height);
        if (firstShow)
        {
            return new Int32Rect(
                workArea.X + (workArea.Width - width) / 2,
                workArea.Y + (workArea.Height - height) / 2,
                width,
                height);
        }

        // If no shrinking was needed and part of the window is still on screen, it stays where the
        // user put it.
        if (width == window.Width && height == window.Height && Overlaps(workArea, window))
        {
            return window;
        }

        // width and height never exceed the work area, so each Clamp upper bound is at least its
        // lower bound.
        return new Int32Rect(
            Math.Clamp(window.X, workArea.X, workArea.X + workArea.Width - width),
            Math.Clamp(window.Y, workArea.Y, workArea.Y + workArea.Height - height),
            width,
            height);
    }

    private static bool Contains(Int32Rect outer, Int32Rect inner) =>
        inner.X >= outer.X && inner.Y >= outer.Y &&
        inner.X + inner.Width <= outer.X + outer.Width &&
        inner.Y + inner.Height <= outer.Y + outer.Height;

    /// <summary>
    /// Strict comparisons: rectangles that only touch at an edge do not overlap.
    /// </summary>
    private static bool Overlaps(Int32Rect a, Int32Rect b) =>
        a.X < b.X + b.Width && b.X < a.X + a.Width &&
        a.Y < b.Y + b.Height && b.Y < a.Y + a.Height;
}
