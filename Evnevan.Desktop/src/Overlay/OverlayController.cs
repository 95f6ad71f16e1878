using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Threading;
using Evnevan.Desktop.Shell;

namespace Evnevan.Desktop.Overlay;

/// <summary>
/// The one overlay of the host: opens, hides, places and docks its surface, keeps its state and
/// placement, and follows game sessions, guides, preferences, shortcuts and the tray. Every step
/// runs on the window's thread, one at a time, so the surface is never driven from two places.
/// </summary>
public sealed class OverlayController : IDisposable
{
    private const string GuideGone = "That guide doesn't exist anymore.";
    /// <summary>The size of a first overlay and its distance from the game's edge, in DIPs.</summary>
    private const int DefaultWidth = 380, DefaultHeight = 600, Margin = 16;

    private readonly OverlayServices services;
    private readonly Dispatcher? dispatcher;
    private readonly SemaphoreSlim gate = new(1, 1);
    private OverlayState state;
    private OverlayPreferences preferences = OverlayPreferences.Default;
    private IOverlaySurface? surface;
    private IHotkeys? hotkeys;
    private Bounds placement;
    private DockSide? dock;
    private string? session, universe;
    private bool openedForGame;
    private bool disposed;

    internal OverlayController(OverlayServices services, Dispatcher? dispatcher = null)
    {
        this.services = services;
        this.dispatcher = dispatcher;
        state = OverlayState.Closed with { Available = dispatcher is not null };
        TrayItems =
        [
            new TrayItem(() => !state.Available ? null : state.Open ? "Hide overlay" : "Show overlay",
                () => Quietly(state.Open ? CloseAsync() : OpenAsync(null))),
            new TrayItem(() => state.Open && state.ClickThrough ? "Unlock overlay" : null,
                () => Quietly(SetAsync(new OverlayPatch(ClickThrough: false)))),
        ];
    }

    /// <summary>Show or hide, and unlock while the overlay lets clicks through; hidden when they do not apply.</summary>
    internal IReadOnlyList<TrayItem> TrayItems { get; }

    /// <summary>Lets a step run unawaited; its failure has nowhere to go.</summary>
    public static void Quietly(Task task) =>
        task.ContinueWith(done => _ = done.Exception, TaskContinuationOptions.OnlyOnFaulted);

    internal Task<object?> StateAsync() => Run<object?>(() => Task.FromResult<object?>(state));

    /// <summary>
    /// Shows the overlay, building it the first time, on the guide asked for, else the one it had,
    /// else the guide of the game being played.
    /// </summary>
    internal Task<object?> OpenAsync(string? guideId) => Run<object?>(async () =>
    {
        if (guideId is not null && !services.GuideExists(guideId)) throw new ArgumentException(GuideGone);
        openedForGame = false;
        await ShowAsync(guideId ?? state.GuideId ?? GuideOfGame());
        return state;
    });

    internal Task<object?> CloseAsync() => Run<object?>(() =>
    {
        HideSurface();
        return Task.FromResult<object?>(state);
    });

    internal Task<object?> SetAsync(OverlayPatch patch) => Run<object?>(() =>
    {
        if (patch.SetsGuide && patch.GuideId is not null && !services.GuideExists(patch.GuideId))
            throw new ArgumentException(GuideGone);
        var next = OverlayReducer.Apply(state, patch);
        // A windowed host cannot let clicks through, so it never reads as locked.
        state = next with { ClickThrough = next.ClickThrough && next.ClickThroughSupported };
        surface?.SetClickThrough(state.ClickThrough);
        Save();
        Publish();
        return Task.FromResult<object?>(state);
    });

    internal Task<object?> DockAsync(DockSide side) => Run<object?>(() =>
    {
        dock = side;
        placement = Docked(side);
        if (state.Open) surface?.MoveTo(placement);
        state = state with { Dock = Name(dock) };
        Save();
        Publish();
        return Task.FromResult<object?>(state);
    });

    internal Task BeginDragAsync() => Run<object?>(() =>
    {
        if (state.Open) surface?.BeginDrag();
        return Task.FromResult<object?>(null);
    });

    /// <summary>
    /// A game session changed. A new live one may open the overlay on its game's guide, when the
    /// preferences ask for that; the end of the session hides an overlay it opened.
    /// </summary>
    internal Task ActivityAsync(string sessionId, string universeId, bool live) => Run<object?>(async () =>
    {
        if (live)
        {
            if (session == sessionId && universe == universeId) return null;
            (session, universe) = (sessionId, universeId);
            if (!preferences.OpenWithGame || state.Open || !state.Available) return null;
            if (GuideOfGame() is not { } guide) return null;
            await ShowAsync(guide);
            openedForGame = true;
        }
        else if (session == sessionId)
        {
            (session, universe) = (null, null);
            if (openedForGame) HideSurface();
        }
        return null;
    });

    internal Task GuideDeletedAsync(string id) => Run<object?>(() =>
    {
        if (state.GuideId == id)
        {
            state = state with { GuideId = null };
            Save();
            Publish();
        }
        return Task.FromResult<object?>(null);
    });

    internal Task PreferencesChangedAsync() => Run<object?>(() =>
    {
        ReadPreferences();
        return Task.FromResult<object?>(null);
    });

    /// <summary>
    /// The main window came back: an overlay left locked could sit over it, so it takes clicks
    /// again.
    /// </summary>
    internal Task MainWindowOpenedAsync() => Run<object?>(() =>
    {
        if (state.ClickThrough) Unlock();
        return Task.FromResult<object?>(null);
    });

    /// <summary>Reads the saved placement and the preferences, takes the shortcuts, and posts the state.</summary>
    internal Task StartAsync() => Run<object?>(() =>
    {
        Load();
        ReadPreferences();
        Publish();
        return Task.FromResult<object?>(null);
    });

    public void Dispose()
    {
        if (dispatcher is null || dispatcher.CheckAccess()) Close();
        else dispatcher.BeginInvoke(Close);
    }

    private void Close()
    {
        if (disposed) return;
        disposed = true;
        hotkeys?.Dispose();
        surface?.Dispose();
        hotkeys = null;
        surface = null;
    }

    /// <summary>One step at a time, on the window's thread when there is one.</summary>
    private Task<T> Run<T>(Func<Task<T>> step)
    {
        async Task<T> Serial()
        {
            await gate.WaitAsync();
            try
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                return await step();
            }
            finally { gate.Release(); }
        }
        return dispatcher is null || dispatcher.CheckAccess() ? Serial() : dispatcher.InvokeAsync(Serial).Task.Unwrap();
    }

    private async Task ShowAsync(string? guide)
    {
        state = state with { GuideId = guide };
        placement = Fit(placement);
        if (surface is null)
        {
            // Throws where no surface can be made, and the overlay stays closed.
            var made = services.CreateSurface();
            Follow(made);
            surface = made;
            bool transparent;
            try { transparent = await made.OpenAsync(placement); }
            catch (Exception)
            {
                surface = null;
                made.Dispose();
                throw;
            }
            state = state with { Transparent = transparent, ClickThroughSupported = made.ClickThroughSupported };
        }
        else
        {
            surface.Show(placement);
        }
        state = state with { Open = true, ClickThrough = state.ClickThrough && state.ClickThroughSupported };
        surface.SetClickThrough(state.ClickThrough);
        Save();
        Publish();
    }

    private void HideSurface()
    {
        surface?.Hide();
        openedForGame = false;
        state = state with { Open = false };
        Publish();
    }

    private void Unlock()
    {
        state = state with { ClickThrough = false };
        surface?.SetClickThrough(false);
        Publish();
    }

    /// <summary>The surface's own events, each taken as a step of its own.</summary>
    private void Follow(IOverlaySurface made)
    {
        bool Current() => ReferenceEquals(surface, made);
        made.Moved += bounds => Quietly(Run<object?>(() =>
        {
            // A window the user moved is no longer docked.
            if (!Current()) return Task.FromResult<object?>(null);
            placement = bounds;
            dock = null;
            state = state with { Dock = null };
            Save();
            Publish();
            return Task.FromResult<object?>(null);
        }));
        made.HandleClicked += () => Quietly(Run<object?>(() =>
        {
            if (Current()) Unlock();
            return Task.FromResult<object?>(null);
        }));
        made.CloseRequested += () => Quietly(CloseAsync());
        made.Lost += () => Quietly(Run<object?>(() =>
        {
            // The page cannot come back: the next open builds a new surface.
            if (!Current()) return Task.FromResult<object?>(null);
            surface = null;
            made.Dispose();
            openedForGame = false;
            state = state with { Open = false };
            Publish();
            return Task.FromResult<object?>(null);
        }));
        made.DisplaysChanged += () => Quietly(Run<object?>(() =>
        {
            if (Current() && state.Open)
            {
                placement = Fit(placement);
                made.MoveTo(placement);
            }
            return Task.FromResult<object?>(null);
        }));
    }

    private void Pressed(HotkeyManager.Shortcut shortcut)
    {
        switch (shortcut)
        {
            case HotkeyManager.Shortcut.Toggle:
                Quietly(state.Open ? CloseAsync() : OpenAsync(null));
                break;
            case HotkeyManager.Shortcut.ClickThrough when state.Open:
                Quietly(SetAsync(new OverlayPatch(ClickThrough: !state.ClickThrough)));
                break;
        }
    }

    private void ReadPreferences()
    {
        // Unreadable preferences count as none.
        preferences = services.ReadPreferences() ?? OverlayPreferences.Default;
        if (preferences.Hotkeys && hotkeys is null && services.CreateHotkeys is { } create)
            hotkeys = create(Pressed);
        else if (!preferences.Hotkeys && hotkeys is not null)
        {
            hotkeys.Dispose();
            hotkeys = null;
        }
    }

    private string? GuideOfGame() => universe is null ? null : services.GuideForUniverse(universe);

    private void Publish()
    {
        try { services.Post(state); }
        catch (Exception) { }
    }

    // ---- Placement ---------------------------------------------------------

    /// <summary>
    /// Keeps bounds with at least a quarter of them on a screen; anything else, a first open included, goes back
    /// to its dock, by default on the right of the game.
    /// </summary>
    private Bounds Fit(Bounds bounds)
    {
        if (bounds != default &&
            services.Displays().Any(display => Overlap(display.WorkArea, bounds) * 4 >= (long)bounds.Width * bounds.Height))
            return bounds;
        return Docked(dock ?? DockSide.Right);
    }

    /// <summary>Against the edge of the game's view, or of the screen when no game shows.</summary>
    private Bounds Docked(DockSide side)
    {
        var displays = services.Displays();
        var area = services.FindRoblox() ?? ScreenOf(displays, placement)?.WorkArea
            ?? new Bounds(0, 0, DefaultWidth + 2 * Margin, DefaultHeight + 2 * Margin);
        var scale = ScreenOf(displays, area)?.Scale ?? 1;
        var margin = (int)Math.Round(Margin * scale);
        var width = Math.Min(placement.Width > 0 ? placement.Width : (int)Math.Round(DefaultWidth * scale), area.Width - 2 * margin);
        var height = Math.Min(placement.Height > 0 ? placement.Height : (int)Math.Round(DefaultHeight * scale), area.Height - 2 * margin);
        var x = side == DockSide.Left ? area.X + margin : area.Right - margin - width;
        return new Bounds(x, area.Y + margin, Math.Max(width, 1), Math.Max(height, 1));
    }

    /// <summary>The screen holding most of the bounds; for none, the first screen.</summary>
    private static Display? ScreenOf(IReadOnlyList<Display> displays, Bounds bounds) =>
        displays.OrderByDescending(display => Overlap(display.Bounds, bounds)).FirstOrDefault();

    private static long Overlap(Bounds a, Bounds b)
    {
        long width = Math.Min(a.Right, b.Right) - Math.Max(a.X, b.X), height = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Y, b.Y);
        return width > 0 && height > 0 ? width * height : 0;
    }

    private static string? Name(DockSide? side) => side switch
    {
        DockSide.Left => "left",
        DockSide.Right => "right",
        _ => null
    };

    // ---- The placement file ------------------------------------------------

    /// <summary>Where the overlay stood and how it looked, so the next run opens it the same way.</summary>
    private void Save()
    {
        var file = new JsonObject
        {
            ["x"] = placement.X, ["y"] = placement.Y, ["width"] = placement.Width, ["height"] = placement.Height,
            ["dock"] = Name(dock), ["guideId"] = state.GuideId, ["opacity"] = state.Opacity,
            ["solid"] = state.Solid, ["collapsed"] = state.Collapsed
        };
        try
        {
            var temporary = services.PlacementFile + ".tmp";
            File.WriteAllText(temporary, file.ToJsonString());
            File.Move(temporary, services.PlacementFile, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(services.PlacementFile) ||
                JsonNode.Parse(File.ReadAllText(services.PlacementFile)) is not JsonObject file) return;
            int Number(string key) => file[key]?.GetValue<int>() ?? 0;
            placement = new Bounds(Number("x"), Number("y"), Number("width"), Number("height"));
            if (placement.Width <= 0 || placement.Height <= 0) placement = default;
            dock = file["dock"]?.GetValue<string>() switch { "left" => DockSide.Left, "right" => DockSide.Right, _ => null };
            var guide = file["guideId"]?.GetValue<string>();
            var opacity = file["opacity"]?.GetValue<double>() ?? 1;
            state = state with
            {
                // A guide deleted while the host was away is not brought back.
                GuideId = guide is not null && services.GuideExists(guide) ? guide : null,
                Opacity = opacity is >= .30 and <= 1 ? opacity : 1,
                Solid = file["solid"]?.GetValue<bool>() ?? false,
                Collapsed = file["collapsed"]?.GetValue<bool>() ?? false,
                Dock = Name(dock),
            };
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException
            or InvalidOperationException or FormatException)
        {
            // A damaged file is as good as none.
            (placement, dock) = (default, null);
        }
    }
}
