using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Evnevan.Desktop.Rpc;

namespace Evnevan.Desktop.Overlay;

/// <summary>
/// The real overlay surface: one <see cref="OverlayWindow"/> that tries composition
/// hosting first and falls back to a windowed host if the transparency canary fails, with
/// one <see cref="HandleWindow"/> riding its corner while it is click-through. Everything
/// the shell sees goes through <see cref="IOverlaySurface"/>.
/// </summary>
internal sealed class OverlaySurface : IOverlaySurface
{
    private HostContext context;
    private OverlayWindow? window;
    private HandleWindow? handle;
    private bool clickThrough;
    private bool disposed;

    internal const string CheckSwitch = "--check-composition";

    /// <summary>
    /// Whether a composition control can be made here at all. Some GPU and driver setups
    /// simply cannot host one, and that failure surfaces from the control's construction
    /// rather than from anything async, so it is worth finding out once, cheaply, before
    /// the overlay window is built. Null until the first check, then remembered for the
    /// process.
    /// </summary>
    private static bool? compositionWorks;

    public OverlaySurface(HostContext context)
    {
        this.context = context;
    }

    /// <summary>
    /// Null is not Windowed, so this reads true before any window exists.
    /// </summary>
    public bool ClickThroughSupported => window?.Hosting is not OverlayHosting.Windowed;

    public Bounds Bounds => window?.PixelBounds ?? default;

    public event Action<Bounds>? Moved;
    public event Action? HandleClicked;
    public event Action? CloseRequested;
    public event Action? Lost;
    public event Action? DisplaysChanged;

    /// <summary>
    /// Build the window, try composition and fall back to windowed if it does not appear,
    /// run the transparency canary, and load the page.
    /// </summary>
    /// <returns>True when the page's transparent background is blending. Always false on a
    /// windowed host.</returns>
    public async Task<bool> OpenAsync(Bounds at)
    {
        CoreWebView2Environment environment = await context.WebViewEnvironment;

        string? forced = TestFallback();
        OverlayWindow? made = null;
        bool transparent = false;

        // A forced windowed run never probes. Otherwise the probe result is kept in the static, so
        // one failure keeps every later open in this process windowed without trying composition
        // again.
        string? windowed = forced == "windowed"
            ? "forced windowed"
            : (compositionWorks ??= CompositionControlWorks()) ? null
            : "windowed because the composition control cannot be used here";
        if (windowed is null)
        {
            made = Build(OverlayHosting.Composition, at);
            // If the surface is disposed while this await runs, the exception escapes instead of
            // falling back, so no windowed host is built for a disposed surface.
            try
            {
                await made.StartViewAsync(environment);
            }
            catch (Exception) when (!disposed)
            {
                // Composition did not take on this machine. A controller that never
                // appears is not an error; proceed to the windowed fallback.
                made.CloseForGood();
                // Null sends the flow into the windowed build below.
                made = null;
                windowed = "windowed after the composition control failed";
            }
        }
        if (made is null)
        {
            // Non-null here, because made is only null when one of the windowed reasons above was
            // set.
            RecordVerdict(windowed!);
            made = Build(OverlayHosting.Windowed, at);
            await made.StartViewAsync(environment);
        }

        made.Configure(environment);

        if (made.Hosting == OverlayHosting.Composition)
        {
            // A forced opaque run skips the canary.
            TransparencyCanary.Verdict verdict = forced == "opaque"
                ? TransparencyCanary.Verdict.Opaque
                : await made.ProbeTransparencyAsync();
            RecordVerdict(forced is null ? verdict.ToString() : "forced " + forced);
            // Any verdict other than Opaque counts as blending.
            transparent = verdict != TransparencyCanary.Verdict.Opaque;
            if (!transparent)
            {
                // Opaque fallback, still composition hosted and still click-through.
                made.UseOpaqueBase();
            }
        }
        // Dispose can run during any await above; throwing here keeps a disposed surface from
        // loading or showing its page.
        ObjectDisposedException.ThrowIf(disposed, this);

        await made.LoadPageAsync();
        ObjectDisposedException.ThrowIf(disposed, this);

        made.ShowAt(at);
        if (made.Hosting == OverlayHosting.Composition)
        {
            // The corner sliver that carries click-throughs to the app below. It is created
            // with the window, not at first click-through, because HandleClicked is wired
            // once and a late create would miss the first click. It stays hidden until
            // click-through is on.
            handle = new HandleWindow(made);
            handle.Clicked += () => HandleClicked?.Invoke();
        }
        return transparent;
    }

    /// <summary>
    /// Whether a composition-hosted WebView2 control can be constructed here at all.
    /// </summary>
    internal static bool CompositionControlWorks()
    {
        try
        {
            CreateAndDispose();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // NoInlining: if the JIT inlined this into the method above, the
    // WebView2CompositionControl type would be resolved when that method is compiled,
    // before its try block is entered, and the failure would no longer be caught.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void CreateAndDispose() => new WebView2CompositionControl().Dispose();

    private OverlayWindow Build(OverlayHosting hosting, Bounds at)
    {
        var made = new OverlayWindow(context, hosting, DebugPort());
        // Assigned before the view starts, so Dispose during startup closes this window, and a
        // fallback Build replaces the failed one.
        window = made;
        made.Moved += () =>
        {
            FollowHandle();
            Moved?.Invoke(made.PixelBounds);
        };
        made.LocationChanged += (_, _) => FollowHandle();
        made.SizeChanged += (_, _) => FollowHandle();
        made.CloseRequested += () => CloseRequested?.Invoke();
        made.PageLost += () =>
        {
            // Events from a window that has since been replaced, such as a failed composition
            // attempt, are dropped.
            if (ReferenceEquals(window, made)) Lost?.Invoke();
        };
        made.DisplaysChanged += () =>
        {
            if (ReferenceEquals(window, made)) DisplaysChanged?.Invoke();
        };
        made.ChildWindowsMayHaveChanged += () => made.ClickThrough?.Reapply();
        made.Prepare(at);
        return made;
    }

    public void Show(Bounds at)
    {
        OverlayWindow? made = window;
        if (made is null) return;
        made.ShowAt(at);
        FollowHandle();
        // Hide took the handle away with the window; it comes back while click-through is on.
        if (clickThrough) handle?.Show();
    }

    public void Hide()
    {
        handle?.Hide();
        window?.HideAway();
    }

    public void MoveTo(Bounds to)
    {
        window?.MoveTo(to);
        FollowHandle();
    }

    public void SetClickThrough(bool on)
    {
        OverlayWindow? made = window;
        ClickThrough? clickState = made?.ClickThrough;
        // Without a window or its click-through state nothing changes, including the stored flag.
        if (made is null || clickState is null) return;
        // On a windowed host the stored flag stays false whatever the caller asks.
        clickThrough = on && ClickThroughSupported;
        clickState.Set(clickThrough);
        if (handle is null) return;
        // The handle only appears while the overlay is visible; in every other case it is hidden.
        if (clickThrough && made.IsVisible)
        {
            FollowHandle();
            handle.Show();
            // Once more after the native show lands.
            FollowHandle();
        }
        else
        {
            handle.Hide();
        }
    }

    public void BeginDrag()
    {
        window?.BeginDrag();
    }

    private void FollowHandle()
    {
        OverlayWindow? made = window;
        if (made is not null && handle is not null) handle.Follow(made.PixelBounds, made.Scale);
    }

    public void Dispose()
    {
        // Calls after the first do nothing.
        if (disposed) return;
        disposed = true;
        try
        {
            handle?.Close();
        }
        catch (InvalidOperationException)
        {
            // already gone
        }
        window?.CloseForGood();
    }

    private void RecordVerdict(string verdict)
    {
    }

    private int DebugPort() => 0;
    private string? TestFallback() => null;
}
