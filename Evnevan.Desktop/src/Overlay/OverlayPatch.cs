namespace Evnevan.Desktop.Overlay;

/// <summary>
/// One step of the reducer — a delta over every field the overlay's state
/// holds. The nullable members are absent fields; the reducer keeps whatever
/// intent last set for them rather than overwriting with a default. The names
/// stay universe-blind: a patch neither knows nor mentions a Roblox universe,
/// so the daily-use hot path never stalls the overlay on network I/O. Which
/// guide to display arrives resolved, as SetsGuide/GuideId, by whichever
/// recovery path decided it.
/// </summary>
internal sealed record OverlayPatch(bool? ClickThrough = null, bool SetsGuide = false, string? GuideId = null, double? Opacity = null,
    bool? Solid = null, bool? Collapsed = null);
