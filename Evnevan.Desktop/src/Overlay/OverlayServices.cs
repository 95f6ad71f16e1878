namespace Evnevan.Desktop.Overlay;

using System;
using System.Collections.Generic;

/// <summary>
/// Everything the overlay's surface and its edges (window, tray, hotkeys)
/// reach outside themselves for. Those reaches are Win32 P/Invoke calls and
/// the one universe-scoped read of a preference file, so each is passed in as
/// a function: stubbable for a test, swappable, and absent from the
/// command-and-render path below. This slice is the surface's seam; OverlayState
/// and OverlayReducer take no service record, because nothing on today's
/// exercised path reaches past their inputs.
/// </summary>
internal sealed record OverlayServices {
    public required Func<IOverlaySurface> CreateSurface { get; init; }

    public required Func<IReadOnlyList<Display>> Displays { get; init; }

    /// <summary>
    /// Returns a nullable Bounds, so anything that positions the overlay from it must handle having
    /// no bounds to follow.
    /// </summary>
    public required Func<Bounds?> FindRoblox { get; init; }

    public required Func<string, bool> GuideExists { get; init; }

    public required Func<string, string?> GuideForUniverse { get; init; }

    public required Func<OverlayPreferences?> ReadPreferences { get; init; }

    public required string PlacementFile { get; init; }

    public required Action<OverlayState> Post { get; init; }

    /// <summary>
    /// The only member not marked required, so it may be left null; callers must check it before
    /// creating hotkeys.
    /// </summary>
    public Func<Action<HotkeyManager.Shortcut>, IHotkeys>? CreateHotkeys { get; init; }
}
