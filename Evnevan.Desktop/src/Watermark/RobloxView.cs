/*
 * Snapshot of a tracked window: whether it exists, is visible, minimized or cloaked, and its
 * client bounds; Gone means no window.
 */
using Evnevan.Desktop.Overlay;

namespace Evnevan.Desktop.Watermark;

internal readonly record struct RobloxView(
    bool Exists,
    bool Visible,
    bool Minimized,
    bool Cloaked,
    Bounds Client)
{
    internal static readonly RobloxView Gone = new(false, false, false, false, default);
}
