using System.Runtime.InteropServices;

namespace Evnevan.Desktop.Overlay;

/// <summary>Where windows land on screen, and the screens there are.</summary>
internal static class OverlayPlacement
{
    /// <summary>
    /// Writes the bounds and reads them back. A move onto a screen of another scale makes Windows
    /// rescale the window on arrival, so a window that did not land where it was sent is written once
    /// more, now that it is on the right screen.
    /// </summary>
    internal static void PlaceExactly(Func<Bounds> read, Action<Bounds> write, Bounds to)
    {
        write(to);
        if (read() != to) write(to);
    }

    /// <summary>Every screen attached now, in device pixels, with its scale.</summary>
    internal static IReadOnlyList<Display> SystemDisplays()
    {
        var displays = new List<Display>();
        EnumDisplayMonitors(0, 0, (monitor, _, _, _) =>
        {
            var info = new MONITORINFO { Size = Marshal.SizeOf<MONITORINFO>() };
            if (!GetMonitorInfoW(monitor, ref info)) return true;
            // A failed read gives 96, the scale of 1.
            var dpi = GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out var x, out _) == 0 && x > 0 ? x : 96;
            displays.Add(new Display(info.Monitor.Bounds, info.Work.Bounds, dpi / 96d));
            return true;
        }, 0);
        return displays;
    }

    private const int MDT_EFFECTIVE_DPI = 0;

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;

        public readonly Bounds Bounds => new(Left, Top, Right - Left, Bottom - Top);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO
    {
        public int Size;
        public RECT Monitor;
        public RECT Work;
        public uint Flags;
    }

    private delegate bool MonitorProc(nint monitor, nint hdc, nint rect, nint parameter);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorProc callback, nint parameter);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfoW(nint monitor, ref MONITORINFO info);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);
}
