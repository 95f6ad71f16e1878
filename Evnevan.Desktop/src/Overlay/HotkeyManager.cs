using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Evnevan.Desktop.Overlay;

/// <summary>The overlay's system-wide shortcuts, held while the object lives.</summary>
internal interface IHotkeys : IDisposable
{
}

/// <summary>
/// Registers the overlay's shortcuts on a message-only window of the thread that builds it, and
/// reports each press. A shortcut another program holds is simply not registered.
/// </summary>
internal sealed class HotkeyManager : IHotkeys
{
    /// <summary>Ctrl+Shift+O shows or hides the overlay; Ctrl+Shift+L locks or unlocks its clicks.</summary>
    internal enum Shortcut { Toggle = 1, ClickThrough = 2 }

    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_NOREPEAT = 0x4000;
    private static readonly (Shortcut Shortcut, uint Key)[] Keys = [(Shortcut.Toggle, 'O'), (Shortcut.ClickThrough, 'L')];

    private readonly HwndSource window;
    private readonly Action<Shortcut> pressed;
    private readonly List<int> registered = [];

    public HotkeyManager(Action<Shortcut> pressed)
    {
        this.pressed = pressed;
        // HWND_MESSAGE as parent: a window that only receives messages.
        window = new HwndSource(new HwndSourceParameters("Evnevan overlay shortcuts") { ParentWindow = -3, WindowStyle = 0 });
        window.AddHook(Hook);
        foreach (var (shortcut, key) in Keys)
            if (RegisterHotKey(window.Handle, (int)shortcut, MOD_CONTROL | MOD_SHIFT | MOD_NOREPEAT, key))
                registered.Add((int)shortcut);
    }

    private nint Hook(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == WM_HOTKEY && registered.Contains((int)wParam))
        {
            handled = true;
            pressed((Shortcut)(int)wParam);
        }
        return 0;
    }

    public void Dispose()
    {
        foreach (var id in registered) UnregisterHotKey(window.Handle, id);
        registered.Clear();
        window.Dispose();
    }

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint window, int id);
}
