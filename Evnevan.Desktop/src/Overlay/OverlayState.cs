namespace Evnevan.Desktop.Overlay;

/// <summary>
/// The overlay as the pages see it, posted as the <c>overlay</c> event on every change.
/// Available is false where there is no window to show it in; Transparent says whether the page's
/// clear background blends over the game; Dock is "left", "right" or null.
/// </summary>
internal sealed record OverlayState(bool Available, bool Open, string? GuideId, bool ClickThrough,
    bool ClickThroughSupported, double Opacity, bool Solid, bool Collapsed, bool Transparent, string? Dock)
{
    internal static readonly OverlayState Closed = new(false, false, null, false, true, 1, false, false, false, null);
}

/// <summary>Folds a patch into the state: a field the patch leaves out keeps its value.</summary>
internal static class OverlayReducer
{
    internal static OverlayState Apply(OverlayState state, OverlayPatch patch) => state with
    {
        ClickThrough = patch.ClickThrough ?? state.ClickThrough,
        GuideId = patch.SetsGuide ? patch.GuideId : state.GuideId,
        Opacity = patch.Opacity ?? state.Opacity,
        Solid = patch.Solid ?? state.Solid,
        Collapsed = patch.Collapsed ?? state.Collapsed,
    };
}
