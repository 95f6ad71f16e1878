using System.Runtime.InteropServices;

namespace Evnevan.Desktop.Overlay;

/// <summary>
/// Lets clicks pass through the overlay to the game below, by marking the window and every child
/// window WebView2 put inside it as transparent to input. The window is layered already, as a
/// composed window with transparency.
/// </summary>
internal sealed class ClickThrough(nint hwnd)
{
    private const int GWL_EXSTYLE = -20;
    private const long WS_EX_TRANSPARENT = 0x20;

    private bool on;

    public void Set(bool on)
    {
        this.on = on;
        Reapply();
    }

    /// <summary>Applies the current choice again, for child windows made since the last time.</summary>
    public void Reapply()
    {
        Apply(hwnd);
        EnumChildWindows(hwnd, (child, _) => { Apply(child); return true; }, 0);
    }

    private void Apply(nint window)
    {
        var style = GetWindowLongPtr(window, GWL_EXSTYLE).ToInt64();
        var next = on ? style | WS_EX_TRANSPARENT : style & ~WS_EX_TRANSPARENT;
        if (next != style) SetWindowLongPtr(window, GWL_EXSTYLE, (nint)next);
    }

    private delegate bool EnumProc(nint window, nint parameter);

    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(nint parent, EnumProc callback, nint parameter);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint window, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint window, int index, nint value);
}
