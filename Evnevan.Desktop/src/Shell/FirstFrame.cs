using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Evnevan.Desktop.Shell;

/// <summary>
/// Decides when the first frame of the app is shown.
///
/// The window is shown a moment after the page reports that loading has
/// finished, or straight away when loading failed. Waiting on the page alone
/// would turn a page that never reports into a window that never appears, so
/// showing it is also <em>limited</em>: once the limit elapses the window is
/// shown regardless. It is only ever shown once.
/// </summary>
internal sealed class FirstFrame
{
    internal const string MarkV =
        "M52 68h43l33 80 33-80h43l-76 148z";
    // The notch is subtracted from the V rather than added, which also works
    // under either fill rule.
    internal const string MarkNotch =
        "M109 121l19 45 19-45-19 24z";

    internal const double ViewX = 48d;
    internal const double ViewY = 62d;
    internal const double ViewSize = 160d;
    /// <summary>
    /// The 160-unit square at (48, 62) holds the whole path and is scaled to 72 units, a factor of
    /// 0.45.
    /// </summary>
    internal const double Size = 72d;

    internal const double Sliver = 2.0;

    internal static readonly TimeSpan AfterLoad = TimeSpan.FromSeconds(2);

    internal static readonly TimeSpan Limit = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Alpha 0xD9 is 217 of 255, about 85% opaque.
    /// </summary>
    internal static readonly Color Ink = Color.FromArgb(0xD9, 0xF5, 0xF5, 0xF7);

    private readonly Action show;

    internal FirstFrame(Action show)
    {
        this.show = show;
    }

    internal bool Shown { get; private set; }

    internal bool Show()
    {
        if (Shown)
        {
            return false;
        }
        // Shown is set before show runs, so a Show reached again from inside show returns false.
        Shown = true;
        show();
        return true;
    }

    internal async Task LoadedAsync(bool success, Func<TimeSpan, Task> delay)
    {
        if (Shown)
        {
            return;
        }
        // A failed load shows at once; a successful one waits AfterLoad, two seconds.
        if (success)
        {
            await delay(AfterLoad);
        }
        Show();
    }

    internal async Task LimitAsync(Func<TimeSpan, Task> delay)
    {
        await delay(Limit);
        // Shows after 20 s regardless; if the load already showed, Show just returns false.
        Show();
    }

    /// <summary>
    /// The horizontal offset that leaves only <see cref="Sliver"/> of the
    /// window's right edge past the origin. A position or width that cannot
    /// be read, or a width that is not positive, counts as zero.
    /// </summary>
    internal static double AsideOffset(double left, double width) =>
        Sliver - (double.IsFinite(left) ? left : 0) - (double.IsFinite(width) && width > 0 ? width : 0);

    /// <summary>
    /// The first-frame mark, a V with its notch cut out, drawn in <see cref="Ink"/>.
    /// </summary>
    internal static FrameworkElement BuildMark()
    {
        var path = new Path
        {
            Data = new CombinedGeometry(GeometryCombineMode.Exclude, Geometry.Parse(MarkV), Geometry.Parse(MarkNotch)),
            Fill = new SolidColorBrush(Ink),
        };
        // Freezing makes the geometry and brush unmodifiable, so WPF can skip change tracking for
        // them.
        path.Data.Freeze();
        path.Fill.Freeze();

        // The negative offsets put the view origin (48, 62) at the canvas corner.
        Canvas.SetLeft(path, -ViewX);
        Canvas.SetTop(path, -ViewY);

        var viewbox = new Viewbox
        {
            Width = Size,
            Height = Size,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Focusable = false,
        };

        viewbox.Child = new Canvas
        {
            Width = ViewSize,
            Height = ViewSize,
            Children = { path },
        };

        return viewbox;
    }
}
