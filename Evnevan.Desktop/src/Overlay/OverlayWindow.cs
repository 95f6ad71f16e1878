using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Evnevan.Desktop.Rpc;
using Evnevan.Desktop.Shell;
using WindowState = System.Windows.WindowState;

namespace Evnevan.Desktop.Overlay;

public partial class OverlayWindow : Window
{
    internal const string PageUrl = "https://evnevan-overlay.example/overlay.html";
    internal const double Border = 8;                       // the shared rounded plate's edge
    private static readonly Color Surface = Color.FromRgb(0x15, 0x12, 0x1E);
    private const double Radius = 16;

    private readonly HostContext context;
    private readonly PageFailures failures = new();
    private readonly FrameworkElement control;              // hosting-specific WebView2 control
    private readonly int debugPort;
    private PageChannel? channel;
    private IntPtr hwnd;
    private bool probing;                                   // until a render exists
    private bool closingForGood;
    private bool inSizeMove;                                // the user is moving the window
    private bool placing;                                   // we are moving it

    /// <summary>
    /// The hosting mode decides transparency, background and the control type, and cannot change
    /// after construction. Composition uses a transparent layered window; Windowed uses an opaque
    /// surface with a chrome-drawn resize band.
    /// </summary>
    internal OverlayWindow(HostContext context, OverlayHosting hosting, int debugPort)
    {
        InitializeComponent();
        this.context = context;
        this.debugPort = debugPort;
        Hosting = hosting;
        Title = "Evnevan overlay";
        if (hosting == OverlayHosting.Composition)
        {
            // Measured: without AllowsTransparency the exact same page, background,
            // size and position painted the surface over the whole window.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            control = new WebView2CompositionControl();
        }
        else
        {
            // Measured: composition hosting printed nothing on this hardware while
            // the windowed host printed that it worked, and stayed out of the way
            // of the keys and pointer it first interfered with.
            Background = new SolidColorBrush(Surface);
            // With a zero caption height, the only non-client area is the resize band of Border on
            // each side.
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 0,
                ResizeBorderThickness = new Thickness(Border),
                GlassFrameThickness = new Thickness(0),
                UseAeroCaptionButtons = false,
            });
            // The margin keeps the webview's own child window out of the resize band, so hit tests
            // there still reach the window and Hook.
            control = new WebView2 { Margin = new Thickness(Border) };
        }
        Root.Children.Add(control);
        SourceInitialized += (_, _) =>
        {
            hwnd = new WindowInteropHelper(this).Handle;        // measured: null until the window exists
            // The new bits are OR'ed into the current style so that bits WPF already set are kept.
            SetWindowLongPtr(hwnd, GWL_EXSTYLE,
                (IntPtr)(GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64() | WS_EX_TOOLWINDOW));
            // With no maximize or minimize box, the system offers no way to change the state; the
            // StateChanged handler undoes any change that still arrives.
            SetWindowLongPtr(hwnd, GWL_STYLE,
                (IntPtr)(GetWindowLongPtr(hwnd, GWL_STYLE).ToInt64() & ~(WS_MAXIMIZEBOX | WS_MINIMIZEBOX)));
            var hwndSource = HwndSource.FromHwnd(hwnd);
            if (hosting == OverlayHosting.Windowed)
            {
                // Measured: with UpdatesAndExposedContentOnly the webview kept
                // recorded commands, absent after activating the game, and
                // restoring them drew it over it while it was in front.
                hwndSource.CompositionTarget.RenderMode = RenderMode.SoftwareOnly;
                WindowInterop.RoundCorners(hwnd);
            }
            hwndSource.AddHook(Hook);
            ClickThrough = new ClickThrough(hwnd);
        };
        // A close that does not come from CloseForGood is cancelled and turned into a request, so
        // the window survives for reuse.
        Closing += (_, e) =>
        {
            if (closingForGood)
                return;
            e.Cancel = true;
            CloseRequested?.Invoke();
        };
        DpiChanged += (_, _) => RefreshAfterDpiChange();
        StateChanged += (_, _) =>
        {
            if (WindowState != WindowState.Normal)      // nothing may maximize or restore this window
                WindowState = WindowState.Normal;
        };
    }

    internal OverlayHosting Hosting { get; }
    internal ClickThrough? ClickThrough { get; private set; }
    internal event Action? Moved;
    internal event Action? CloseRequested;
    internal event Action? PageLost;
    internal event Action? ChildWindowsMayHaveChanged;
    /// <summary>A display, the work area or the window's scale changed.</summary>
    internal event Action? DisplaysChanged;

    /// <summary>
    /// Returns a resize hit code for points in the border band; anything else is left unhandled for
    /// WPF.
    /// </summary>
    internal nint Hook(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        switch (message)
        {
            case WM_NCHITTEST:
                // The low word is the signed x coordinate. The cast keeps it negative on monitors
                // left of the primary, so 0xFFF6 becomes -10.
                var x = unchecked((short)(lParam.ToInt64() & 0xFFFF));
                var hit = ResizeHitTest(x, unchecked((short)((lParam.ToInt64() >> 16) & 0xFFFF)),
                    PixelBounds, (int)Math.Round(Border * Scale));
                if (hit != 0) { handled = true; return hit; }
                break;
            case WM_ENTERSIZEMOVE:
                inSizeMove = true;
                break;
            case WM_EXITSIZEMOVE:
                inSizeMove = false;
                // Moved fires once, when a user move or resize ends, not for every intermediate
                // frame.
                Moved?.Invoke();
                break;
        }
        if (DisplaysChange(message, wParam, inSizeMove, placing))
        {
            // Dispatched: notice nothing while the message is still being handled.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                if (!closingForGood)
                    DisplaysChanged?.Invoke();
            });
        }
        return IntPtr.Zero;
    }

    /// <summary>The screens or the work area changing, and the window's scale changing
    /// while neither the user nor this code is moving it.</summary>
    internal static bool DisplaysChange(int message, nint wParam, bool userMoving, bool placing) =>
        message switch
        {
            WM_DISPLAYCHANGE => true,
            WM_SETTINGCHANGE => wParam == SPI_SETWORKAREA,
            WM_DPICHANGED => !userMoving && !placing,
            _ => false,
        };

    private void RefreshAfterDpiChange()
    {
        // Measured: neither the page nor rawKeyboard changed when the same screen
        // was shown at 125 percent scaling and then put back, and the result was
        // unaffected by waiting, by animations, by clearing the cache or by
        // calling NotifyParentWindowPositionChanged. Only an actual change of the
        // control's size makes it redo its layout, so change it and change it back.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            // Only the composition control needs this. With a width of 1 or less, shrinking by one
            // would leave no positive MaxWidth.
            if (control is not WebView2CompositionControl composition || !composition.IsLoaded ||
                composition.ActualWidth <= 1)
                return;
            // The previous MaxWidth is restored in finally, so a layout failure cannot leave the
            // control narrowed. SetCurrentValue leaves any local value or binding in place.
            var original = composition.MaxWidth;
            try
            {
                composition.SetCurrentValue(MaxWidthProperty, composition.ActualWidth - 1);
                composition.UpdateLayout();
            }
            finally
            {
                composition.SetCurrentValue(MaxWidthProperty, original);
                composition.UpdateLayout();
            }
        });
    }

    /// <summary>Which border of the window a point falls in, since nothing here has a
    /// caption handle to name a resize.</summary>
    internal static int ResizeHitTest(int x, int y, Bounds window, int border)
    {
        // Points outside the window return 0, which Hook treats as not handled.
        if (x < window.X || y < window.Y || x >= window.X + window.Width || y >= window.Y + window.Height)
            return 0;
        // The last pixel column is X + Width - 1. With X 100, Width 400 and border 10, columns 100
        // to 109 are left and 490 to 499 are right.
        bool left = x - window.X < border, right = window.X + window.Width - 1 - x < border;
        bool top = y - window.Y < border, bottom = window.Y + window.Height - 1 - y < border;
        // Top and bottom take precedence and combine with left or right to form the corners.
        return top ? (left ? HTTOPLEFT : right ? HTTOPRIGHT : HTTOP)
             : bottom ? (left ? HTBOTTOMLEFT : right ? HTBOTTOMRIGHT : HTBOTTOM)
             : left ? HTLEFT : right ? HTRIGHT : 0;
    }

    private const int WM_NCHITTEST = 0x0084;
    private const int WM_ENTERSIZEMOVE = 0x0231;
    private const int WM_EXITSIZEMOVE = 0x0232;
    private const int WM_DISPLAYCHANGE = 0x007E;
    private const int WM_SETTINGCHANGE = 0x001A;
    private const int WM_DPICHANGED = 0x02E0;
    private const int SPI_SETWORKAREA = 0x002F;
    private const int HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14,
        HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;
    private const int GWL_EXSTYLE = -20, GWL_STYLE = -16;
    private const long WS_EX_TOOLWINDOW = 0x80;                 // keep it off taskbar and Alt+Tab
    private const long WS_MAXIMIZEBOX = 0x10000, WS_MINIMIZEBOX = 0x20000;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr window, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr window, int index, IntPtr value);

    /// <summary>The window's bounds on screen, in pixels.</summary>
    internal Bounds PixelBounds
    {
        get { var b = WindowInterop.GetBounds(hwnd); return new Bounds(b.X, b.Y, b.Width, b.Height); }
    }

    /// <summary>The rendering scale of the window's monitor.</summary>
    internal double Scale => hwnd == IntPtr.Zero ? 1 : VisualTreeHelper.GetDpi(this).DpiScaleX;

    internal IntPtr Handle => hwnd;
    internal CoreWebView2? View { get; private set; }

    internal void Prepare(Bounds at)
    {
        // EnsureHandle raises SourceInitialized, which sets hwnd, so the MoveTo below is not
        // skipped.
        new WindowInteropHelper(this).EnsureHandle();       // the handle exists before the first paint
        MoveTo(at);
        if (Hosting == OverlayHosting.Composition) Opacity = 0;    // off the map until the renderer is known
        Topmost = true;
        // Inside Placing, a scale change caused by showing is not reported as a display change.
        Placing(Show);
        // Showing can move or resize the window, so the bounds are applied again.
        MoveTo(at);
    }

    /// <summary>Loading starts with the window already somewhere visible, so that the
    /// composition surface is composed against the final size and position.</summary>
    internal async Task StartViewAsync(CoreWebView2Environment environment)
    {
        var options = environment.CreateCoreWebView2ControllerOptions();
        // The page paints nothing until its first frame, and WebView2 hides its layer
        // until then, so the base would show through. Naming the exact surface colour
        // is what makes the layer visible without a flash.
        options.DefaultBackgroundColor =
            Hosting == OverlayHosting.Composition ? System.Drawing.Color.Transparent
                : System.Drawing.Color.FromArgb(255, Surface.R, Surface.G, Surface.B);
        // The two control types share no base method for this, so each is awaited separately.
        switch (control)
        {
            case WebView2CompositionControl composition:
                await composition.EnsureCoreWebView2Async(environment, options);
                View = composition.CoreWebView2;
                break;
            case WebView2 windowed:
                await windowed.EnsureCoreWebView2Async(environment, options);
                View = windowed.CoreWebView2;
                break;
        }
    }

    internal void Configure(CoreWebView2Environment environment)
    {
        var view = View ?? throw new InvalidOperationException("The overlay has no view.");
        var features = BrowserFeatures.For(debugPort);
        view.Settings.AreDevToolsEnabled = features.DevTools;
        view.Settings.AreBrowserAcceleratorKeysEnabled = features.AcceleratorKeys;
        view.Settings.IsZoomControlEnabled = features.ZoomControl;
        view.Settings.IsPinchZoomEnabled = features.PinchZoom;
        view.Settings.IsSwipeNavigationEnabled = features.SwipeNavigation;
        view.Settings.IsStatusBarEnabled = false;
        view.Settings.AreDefaultContextMenusEnabled = false;
        view.Settings.IsWebMessageEnabled = true;
        view.Settings.AreHostObjectsAllowed = false;
        view.Settings.IsPasswordAutosaveEnabled = false;
        view.Settings.IsGeneralAutofillEnabled = false;

        var source = Path.Combine(AppContext.BaseDirectory, "www");
        // The public folder is created before it is mapped, so the mapping has a folder to point
        // at.
        Directory.CreateDirectory(context.PublicRoot);
        foreach (var host in HostPolicy.VirtualHosts(source, context.PublicRoot))
            view.SetVirtualHostNameToFolderMapping(host.Name, host.Folder, host.Access);

        view.NavigationStarting += (_, e) =>
        {
            // While the transparency check runs, its probe page may load.
            if (probing && (e.Uri.StartsWith("data:text/html", StringComparison.Ordinal) || e.Uri == "about:blank"))
                return;
            if (!HostPolicy.IsTrustedOrigin(e.Uri, "overlay"))
                e.Cancel = true;
        };
        view.NewWindowRequested += (_, e) => e.Handled = true;
        view.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        view.DownloadStarting += (_, e) => e.Cancel = true;
        // Every request of every kind passes through the handler below; requests given no response
        // proceed unchanged.
        view.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All,
            CoreWebView2WebResourceRequestSourceKinds.All);
        view.WebResourceRequested += (_, e) =>
        {
            // A refused request gets an empty 403 body instead of reaching the network.
            if (!HostPolicy.IsAllowedResource(e.Request.Uri, "overlay"))
                e.Response = environment.CreateWebResourceResponse(Stream.Null, 403,
                    "External requests disabled", "Content-Type: text/plain");
        };
        view.NavigationCompleted += (_, _) => ChildWindowsMayHaveChanged?.Invoke();
        view.ProcessFailed += (_, e) =>
        {
            var kind = e.ProcessFailedKind;
            // Measured: in the snapshot the failure event arrived on the thread running
            // the device notifications, and recovering there raised an exception.
            // Dispatched, it happens where the window lives.
            Dispatcher.BeginInvoke(() => RecoverPage(kind));
            ChildWindowsMayHaveChanged?.Invoke();
        };
        channel = new PageChannel(view, "overlay", context);
    }

    internal void RecoverPage(CoreWebView2ProcessFailedKind kind)
    {
        if (closingForGood)
            return;
        bool crashed = kind == CoreWebView2ProcessFailedKind.BrowserProcessExited;
        // The second argument is true only while quitting, and never for a browser exit.
        switch (failures.Next(kind, context.Quitting && !crashed))
        {
            case PageRecovery.Reload:
                // A view that is already gone can throw here; the failure is left to the next
                // event.
                try { View?.Reload(); }
                catch (Exception exception) when (exception is InvalidOperationException or COMException) { }
                break;
            case PageRecovery.EndRenderer:
                // Not awaited, because it runs on the dispatcher and reports back through
                // RecoverPage.
                _ = EndHungRendererAsync();
                break;
            case PageRecovery.Restart or PageRecovery.Stop:
                PageLost?.Invoke();
                break;
        }
    }

    private async Task EndHungRendererAsync()
    {
        // A renderer that cannot be ended is handled as if the browser had exited.
        if (await WindowLifecycle.TryEndHungRendererAsync(context.WebViewEnvironment, "overlay"))
            return;
        RecoverPage(CoreWebView2ProcessFailedKind.BrowserProcessExited);
    }

    /// <summary>Loads a probe page and judges from captured frames whether it is painted.</summary>
    internal async Task<TransparencyCanary.Verdict> ProbeTransparencyAsync()
    {
        var view = View ?? throw new InvalidOperationException("The overlay has no view.");
        // Lets the NavigationStarting handler accept the probe page; always reset in finally.
        probing = true;
        try
        {
            // Continuations run asynchronously, so the awaiting code does not run inside the
            // WebView2 event.
            var loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            void Loaded(object? _, CoreWebView2NavigationCompletedEventArgs e) => loaded.TrySetResult(e.IsSuccess);
            view.NavigationCompleted += Loaded;
            try
            {
                view.NavigateToString(TransparencyCanary.ProbePage);
                // A timeout after 5 seconds or a failed load counts as not painted. Result does
                // not block here, because the task has already completed.
                if (await Task.WhenAny(loaded.Task, Task.Delay(TimeSpan.FromSeconds(5))) != loaded.Task ||
                    !loaded.Task.Result)
                    return TransparencyCanary.Verdict.NotPainted;
            }
            finally { view.NavigationCompleted -= Loaded; }
            // A page appears a moment after loading, and a capture taken too early sees nothing.
            for (var attempt = 0; attempt < 10; attempt++)
            {
                using var frame = new MemoryStream();
                try { await view.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, frame); }
                catch (Exception e) when (e is COMException or InvalidOperationException)
                { return TransparencyCanary.Verdict.NotPainted; }
                // The capture leaves the stream at its end, so it is rewound before judging.
                frame.Position = 0;
                var verdict = TransparencyCanary.Judge(frame);
                if (verdict != TransparencyCanary.Verdict.NotPainted)
                    return verdict;
                await Task.Delay(100);
            }
            return TransparencyCanary.Verdict.NotPainted;
        }
        finally { probing = false; }
    }

    internal void UseOpaqueBase()
    {
        if (control is WebView2CompositionControl composition)
            composition.DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, Surface.R, Surface.G, Surface.B);
        // The clip follows every later resize of Root.
        Root.SizeChanged += (_, _) => ClipToRadius();
        ClipToRadius();
    }

    internal async Task LoadPageAsync()
    {
        var view = View ?? throw new InvalidOperationException("The overlay has no view.");
        var page = Path.Combine(AppContext.BaseDirectory, "www", "overlay.html");
        if (!File.Exists(page))
            throw new FileNotFoundException("The overlay page is missing.");
        // Only the navigation that started on a trusted origin decides the result, not the earlier
        // probe or any other.
        var wait = new NavigationWait("overlay");
        void Starting(object? sender, CoreWebView2NavigationStartingEventArgs args) => wait.Starting(args.Uri, args.NavigationId);
        void Completed(object? sender, CoreWebView2NavigationCompletedEventArgs args) => wait.Completed(args.NavigationId, args.IsSuccess);
        view.NavigationStarting += Starting;
        view.NavigationCompleted += Completed;
        try
        {
            view.Navigate(PageUrl);
            // Fails after 15 seconds, or when the awaited navigation reports failure.
            if (await Task.WhenAny(wait.Done, Task.Delay(TimeSpan.FromSeconds(15))) != wait.Done || !wait.Done.Result)
                throw new InvalidOperationException("The overlay page did not load.");
        }
        finally
        {
            view.NavigationStarting -= Starting;
            view.NavigationCompleted -= Completed;
        }
    }

    internal void ShowAt(Bounds at)
    {
        control.Visibility = Visibility.Visible;            // a returned offscreen window comes back blank once
        try
        {
            // Undoes SuspendLaterAsync. A view that cannot resume is still shown.
            if (View is { IsSuspended: true })
                View.Resume();
        }
        catch (Exception exception) when (exception is InvalidOperationException or COMException) { }
        MoveTo(at);
        // Undoes the zero opacity set by Prepare for composed hosting.
        Opacity = 1;
        Topmost = true;
        if (!IsVisible)
            Placing(Show);
        MoveTo(at);             // measured: not every move frame lands in the renderer, so settle once
    }

    internal void HideAway()
    {
        if (!IsVisible)
            return;
        Topmost = false;       // measured: after a cycle the window raised itself above this, transparent pixels and all
        Hide();
        // Hidden, not collapsed, so the control keeps its layout size while away.
        control.Visibility = Visibility.Hidden;
        _ = SuspendLaterAsync();
    }

    private async Task SuspendLaterAsync()
    {
        await Task.Delay(WindowLifecycle.SuspendDelay);
        // The window may have been shown again or closed during the delay, and then nothing is
        // suspended.
        if (closingForGood || IsVisible || View is not { } view)
            return;
        await WindowLifecycle.SuspendAsync(view.TrySuspendAsync, WindowLifecycle.SuspendTimeout);
    }

    internal void MoveTo(Bounds to)
    {
        // Before the handle exists there is nothing to move; Prepare creates it first.
        if (hwnd == IntPtr.Zero)
            return;
        Placing(() => OverlayPlacement.PlaceExactly(
            () => PixelBounds,
            bounds => WindowInterop.SetBounds(hwnd, new Int32Rect(bounds.X, bounds.Y, bounds.Width, bounds.Height)),
            to));
    }

    internal void Placing(Action move)
    {
        // The previous value is restored rather than cleared, so nested calls such as a MoveTo
        // inside Placing(Show) keep the flag set until the outermost call ends.
        var was = placing;
        placing = true;
        try { move(); }
        finally { placing = was; }
    }

    internal void BeginDrag()
    {
        // At input priority, and only while the primary button is still down, because
        // a caption drag started after the button was released does nothing.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            // Checked again when the queued call runs, since the window may have closed, hidden or
            // lost the button in the meantime.
            if (closingForGood || hwnd == IntPtr.Zero || !IsVisible || !WindowInterop.IsPrimaryButtonDown())
                return;
            WindowInterop.BeginCaptionDrag(hwnd);
        });
    }

    internal void CloseForGood()
    {
        if (closingForGood)
            return;
        // Set before closing, so the Closing handler lets Close through and queued callbacks
        // return early.
        closingForGood = true;
        // Channel and control are released before the window closes.
        WindowLifecycle.Release(Path.Combine(context.DataRoot, "overlay-close-error.txt"),
            () => channel?.Dispose(),
            () => (control as IDisposable)?.Dispose(),      // the composition controller goes with the window
            Close);
    }

    private void ClipToRadius() =>
        Root.Clip = new RectangleGeometry(new Rect(0, 0, Root.ActualWidth, Root.ActualHeight), Radius, Radius);
}
