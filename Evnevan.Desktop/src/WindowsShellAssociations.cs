/*
 * Tells the Windows shell that associations changed, passing no item pointers, so that it can
 * refresh anything that depends on them.
 */
using System.Runtime.InteropServices;

namespace Evnevan.Desktop;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class WindowsShellAssociations
{
    private const int ChangeAssociations = 0x08000000;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(
        int eventId, uint flags, IntPtr item1, IntPtr item2);

    public static void NotifyChanged()
    {
        // Flags are 0 and both item pointers are zero.
        SHChangeNotify(ChangeAssociations, 0, IntPtr.Zero, IntPtr.Zero);
    }
}
