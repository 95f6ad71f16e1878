using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Draw = System.Drawing;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Evnevan.Core;
using Evnevan.Core.Activity;
using Evnevan.Core.ManagedPlayer;
using Evnevan.Desktop.Modules;
using Evnevan.Desktop.Rpc;
using Evnevan.Desktop.Watermark;
using Evnevan.Desktop.Shell;
using WindowState = System.Windows.WindowState;

namespace Evnevan.Desktop;

public partial class MainWindow : Window, IMainWindowHost
{
    private const int WM_SETTINGCHANGE = 0x001A;
    private const int WM_GETMINMAXINFO = 0x0024;
    private const int WM_WINDOWPOSCHANGED = 0x0047;
    private const int WM_DISPLAYCHANGE = 0x007E;
    private const int WM_ENTERSIZEMOVE = 0x0231;
    private const int WM_EXITSIZEMOVE = 0x0232;
    private const int WM_DPICHANGED = 0x02E0;
    /// <summary>
    /// Arrives as the wParam of WM_SETTINGCHANGE when the work area changes.
    /// </summary>
    private const int SPI_SETWORKAREA = 0x002F;

    private readonly HostContext context;
    private readonly ProtocolLaunch protocolLaunch;
    private readonly RobloxPresence presence;
    private readonly string dataRoot;
    private readonly int debugPort;
    private readonly Task<CoreWebView2Environment> environment;
    private readonly Size designMinimum;
    private AppUpdateBridge? appUpdateBridge;
    /// <summary>
    /// Cancelled to end pending lock waits when the window goes away.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private PageChannel? channel;
    private bool pageStarted;
    private nint hwnd;
    private HwndSource? source;
    private nint fittedMonitor;
    private bool inSizeMove;
    private bool refitWanted;
    private bool refitQueued;
    /// <summary>
    /// An empty JSON object for RPC calls that take no arguments, serialised once with the default
    /// options.
    /// </summary>
    private static readonly JsonElement NoArgs =
        JsonSerializer.SerializeToElement(new { }, (JsonSerializerOptions?)null);
    private Rpc.WindowState lastPosted;
    /// <summary>
    /// Checked by async continuations that may resume after the window has closed.
    /// </summary>
    private bool closing;
    private readonly IReadOnlyList<string> startArguments;
    private readonly IReadOnlyList<long> restarts;
    private readonly PageFailures failures;
    private readonly Shell.PageStop pageStop = new(() => new PageStoppedBox());
    private readonly FrameworkElement firstFrameMark = FirstFrame.BuildMark();
    private readonly FirstFrame firstFrame;
    private readonly TranslateTransform viewAside = new();
    private bool quitForUpdate;
    private static readonly Draw.Color PageBackground = Draw.Color.FromArgb(7, 7, 10);
    private static readonly Thickness ResizeMargin = new(6);

    public MainWindow(string directory, string fixtureRoot, int port, bool testMode,
        Task<AppUpdateBridge> updateStartup, IReadOnlyList<string> arguments, long? restartedAt,
        IReadOnlyList<long> restarts)
    {
        InitializeComponent();
        dataRoot = directory;
        debugPort = port;
        firstFrame = new FirstFrame(ShowFirstFrame);
        Ground.Children.Insert(0, firstFrameMark);
        Web.RenderTransform = viewAside;            // hide the surface aside; no layout yet
        KeepViewAside();
        Web.SizeChanged += (_, _) => KeepViewAside();
        startArguments = arguments;
        this.restarts = restarts;
        // Restart history from earlier processes carries into the failure record and later into
        // TryRestart.
        failures = new PageFailures(restartedAt, restarts);
        // The design minimum, kept so it can be lowered on a small display and raised
        // again — smaller never persists into MinWidth.
        designMinimum = new Size(MinWidth, MinHeight);
        var core = new CoreService(directory, fixtureRoot);
        environment = CreateEnvironmentAsync();
        context = new HostContext
        {
            Core = core,
            Events = new EventHub(Dispatcher),
            DataRoot = directory,
            PublicRoot = Path.Combine(directory, "public"),
            Services = ServiceConfig.FromAssembly(typeof(MainWindow).Assembly),
            Window = this,
            FixtureMode = fixtureRoot is not null,
            Updates = () => Volatile.Read(in appUpdateBridge),
            Lifetime = lifetime.Token,
            WebViewEnvironment = environment,
        };
        context.Router = new RpcRouter(context);
        presence = RobloxPresenceHost.For(context);
        protocolLaunch = new ProtocolLaunch(
            InstalledIdentity.FromCurrentProcess(),
            async cancellation =>
            {
                var player = await core.PrepareProtocolLaunchAsync(cancellation);
                // Runs after the player is prepared and before it is started, so a launch
                // cancelled during preparation closes nothing.
                await Shell.RestingRobloxCloser.For(context).BeforeLaunchAsync(cancellation);
                return player;
            },
            info =>
            {
                presence.Launched();
                try
                {
                    // The using block releases the process handle at once while the player keeps
                    // running. A null result is treated as a failed start.
                    using (Process.Start(info) ?? throw new InvalidOperationException("The verified Player did not start.")) { }
                }
                catch { presence.LaunchFailed(); throw; }
            },
            cancellation => ProtocolLaunch.ApplySelectedProfileAsync(core, cancellation));
        Shell.StartupRegistration.Watch(context, StartupRegistry(testMode, directory),
            Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Evnevan.exe"));
        PlayLinksModule.Watch(context);
        WatermarkHost.Watch(context);
        // Not awaited. A failed update startup is written to a file, and updates stay off for this
        // run.
        LandUpdatesAsync(updateStartup);
        Title = "Evnevan Player";
        if (testMode)
        {
            ShowActivated = false;
            WindowState = WindowState.Minimized;
        }
        SourceInitialized += (_, _) =>
        {
            hwnd = new WindowInteropHelper(this).Handle;
            WindowInterop.RoundCorners(hwnd);
            source = HwndSource.FromHwnd(hwnd);
            source.CompositionTarget.RenderMode = RenderMode.SoftwareOnly;
            source.AddHook(WindowInterop.FitMaximizedToWorkArea);
            source.AddHook(WatchWorkArea);
            FitToWorkArea(firstShow: true);
        };
        Loaded += (_, _) => StartPageAsync();
        StateChanged += (_, _) =>
        {
            // Maximized, the window is the whole screen: the grab strip and the shadow
            // margin around the surface would only shave working pixels off it.
            Web.Margin = WindowState == WindowState.Maximized ? new Thickness(0) : ResizeMargin;

            // The size or the display may have changed while the window was away;
            // fit it now that it is back.
            if (WindowState is WindowState.Normal)
                RequestRefit();
            PostWindowState();
        };
        Activated += (_, _) => PostWindowState();
        Deactivated += (_, _) => PostWindowState();
        IsVisibleChanged += (_, _) => PostWindowState();
        Closing += (sender, e) =>
        {
            if (context.Quitting || closing)                             // real exit
            {
                // Set first, so continuations still running see the window gone.
                closing = true;
                WindowLifecycle.Release(Path.Combine(dataRoot, WindowLifecycle.CloseErrorFile),
                    DisposeChannel, lifetime.Cancel);
                return;
            }
            // The default close is cancelled, and WindowLifecycle decides what a close means.
            e.Cancel = true;
            WindowLifecycle.CloseAsync(context);
        };
    }

    private static IStartupRegistry StartupRegistry(bool testMode, string dataRoot) => new WindowsRunKey();

    private async Task<CoreWebView2Environment> CreateEnvironmentAsync()
    {
        var options = new CoreWebView2EnvironmentOptions();
        // Debugging is only enabled for a positive port, and only on the loopback address.
        if (debugPort > 0)
            options.AdditionalBrowserArguments =
                $"--remote-debugging-port={debugPort} --remote-debugging-address=127.0.0.1";
        // A null browser folder selects the installed WebView2 Runtime. User data is kept under
        // the data root.
        return await CoreWebView2Environment.CreateAsync(null,
            Path.Combine(dataRoot, "webview"), options);
    }

    private async Task LandUpdatesAsync(Task<AppUpdateBridge> startup)
    {
        AppUpdateBridge bridge;
        try { bridge = await startup; }
        catch (Exception ex)
        {
            TryWrite(Path.Combine(dataRoot, "update-startup-error.txt"), ex.ToString());
            return;
        }
        // If the window already closed, the bridge is never attached or published.
        if (closing) return;
        // The event may fire off the UI thread, so the handler is marshalled. It is attached
        // before the bridge is published below.
        bridge.InstalledCopyReady += () => Dispatcher.BeginInvoke(() => OpenInstalledCopyAndQuit(bridge));
        // Paired with the Volatile.Read calls in HostContext.Updates and CloseAfterReplyAsync,
        // which can run on other threads.
        Volatile.Write(ref appUpdateBridge, bridge);
        AppUpdateEvents.For(context).Follow(bridge);
    }

    private void OpenInstalledCopyAndQuit(AppUpdateBridge bridge)
    {
        if (closing || context.Quitting) return;
        // Set before the installed copy is opened, so an activation that arrives meanwhile is
        // answered as leaving (see QuitAnswer).
        context.Quitting = true;
        try { AppUpdateBridge.OpenInstalledCopy(); }
        catch (Exception)
        {
            // Rolled back so a later close is intercepted again and the bridge can report that the
            // copy did not open.
            context.Quitting = false;
            bridge.InstalledCopyDidNotOpen();
            return;
        }
        _ = CloseAfterReplyAsync();
    }

    private async Task StartPageAsync()
    {
        // Loaded can fire more than once, for example after the window is shown again. The page is
        // only started once.
        if (pageStarted) return;
        pageStarted = true;
        try
        {
            var contentRoot = Path.Combine(AppContext.BaseDirectory, "www");
            // Checked before the browser is created, so a missing package ends in the
            // startup-error path with a message.
            if (!File.Exists(Path.Combine(contentRoot, "index.html")))
                throw new FileNotFoundException("The application interface is missing. Re-extract the complete Evnevan package.");
            Directory.CreateDirectory(context.PublicRoot);
            var env = await environment;
            var options = env.CreateCoreWebView2ControllerOptions();
            // The browser paints this colour before the page's first frame instead of its default
            // white.
            options.DefaultBackgroundColor = PageBackground;
            await Web.EnsureCoreWebView2Async(env, options);
            // The window may have closed while the browser was being created.
            if (closing) return;
            var core = Web.CoreWebView2;
            core.Settings.IsNonClientRegionSupportEnabled = true;
            var features = BrowserFeatures.For(debugPort);
            core.Settings.AreDevToolsEnabled = features.DevTools;
            core.Settings.AreBrowserAcceleratorKeysEnabled = features.AcceleratorKeys;
            core.Settings.IsZoomControlEnabled = features.ZoomControl;
            core.Settings.IsPinchZoomEnabled = features.PinchZoom;
            core.Settings.IsSwipeNavigationEnabled = features.SwipeNavigation;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsWebMessageEnabled = true;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;

            foreach (var mapping in HostPolicy.VirtualHosts(contentRoot, context.PublicRoot))
                core.SetVirtualHostNameToFolderMapping(mapping.Name, mapping.Folder, mapping.Access);
            core.NavigationStarting += (_, args) =>
            {
                if (!HostPolicy.IsTrustedOrigin(args.Uri, "main")) args.Cancel = true;
            };
            // Marking the request handled without supplying a window means no popup is ever
            // opened.
            core.NewWindowRequested += (_, args) => args.Handled = true;
            core.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;
            core.DownloadStarting += (_, args) => args.Cancel = true;
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All,
                CoreWebView2WebResourceRequestSourceKinds.All);
            core.WebResourceRequested += (_, args) =>
            {
                // Every request from every source passes here; anything HostPolicy does
                // not allow is answered locally with a 403.
                if (!HostPolicy.IsAllowedResource(args.Request.Uri, "main"))
                    args.Response = env.CreateWebResourceResponse(
                        Stream.Null, 403, "External requests disabled", "Content-Type: text/plain");
            };
            channel = new PageChannel(core, "main", context);
            core.ProcessFailed += (_, args) =>
            {
                // The kind is read inside the event. Recovery is queued to run after the handler
                // returns.
                var kind = args.ProcessFailedKind;
                Dispatcher.BeginInvoke(() => RecoverPage(kind));
            };
            core.NavigationCompleted += (_, _) =>
            {
                if (!closing && !IsVisible)
                    _ = SuspendPageAsync();   // reload finished while hidden: free it again
            };
            core.NavigationCompleted += (_, args) =>
                _ = firstFrame.LoadedAsync(args.IsSuccess, Task.Delay);
            firstFrame.LimitAsync(Task.Delay);
            core.Navigate("https://evnevan-app.example/index.html");

            // Now that the page can receive it, check whether a client is already running.
            if (!context.FixtureMode)
            {
                // Only an InvalidOperationException from the check is ignored. Anything else
                // reaches the startup-failure path.
                try { await context.Router.DispatchAsync("player_start_check", NoArgs, new RpcCall("main", lifetime.Token)); }
                catch (InvalidOperationException) { }
            }
        }
        catch (Exception ex)
        {
            if (closing) return; // the window closed; the startup failure is moot
            TryWrite(Path.Combine(dataRoot, "startup-error.txt"), ex.ToString());
            MessageBox.Show("Evnevan could not load its interface. Ensure Microsoft Edge WebView2 Runtime is installed. Details: " + ex.Message, "Evnevan Player");
            // Quit sets the quit flag first, so the Closing handler does not intercept this close.
            Quit();
        }
    }

    /// <summary>
    /// A browser process failed: the failure record decides whether the page is reloaded,
    /// its hung renderer ended, the application restarted or the page stopped.
    /// </summary>
    private void RecoverPage(CoreWebView2ProcessFailedKind kind)
    {
        firstFrame.Show();
        // A session end, an earlier page stop and any quit in progress all count as leaving for
        // the failure record.
        var leaving = closing || pageStop.Stopped || context.Quitting || WindowLifecycle.SessionEnding();
        switch (failures.Next(kind, leaving))
        {
            case PageRecovery.Reload:
                // The control may already be gone. A failed reload is ignored and the next failure
                // is decided again.
                try { PageView()?.Reload(); }
                catch (Exception ex) when (ex is InvalidOperationException or COMException) { }
                break;
            case PageRecovery.EndRenderer:
                _ = EndHungRendererAsync();
                break;
            case PageRecovery.Restart:
                _ = StopPageAsync(restart: true);
                break;
            case PageRecovery.Stop:
                _ = StopPageAsync(restart: false);
                break;
        }
    }

    private async Task EndHungRendererAsync()
    {
        // If the hung renderer cannot be ended, recovery escalates as though the browser process
        // had exited.
        if (await WindowLifecycle.TryEndHungRendererAsync(environment, "main")) return;
        RecoverPage(CoreWebView2ProcessFailedKind.BrowserProcessExited);
    }

    /// <summary>
    /// Stops the page for good: hides the window, launches any accepted links under the
    /// host lock, then either restarts the application or shows the stopped box, and closes.
    /// </summary>
    private async Task StopPageAsync(bool restart)
    {
        // Proceeds only when pageStop.Stop() returns true, so a second failure cannot run this
        // stop twice.
        if (closing || !pageStop.Stop()) return;
        // Set before any Close, so the Closing handler lets the window close instead of handing it
        // to WindowLifecycle.
        context.Quitting = true;
        Hide();
        try
        {
            bool locked;
            try { locked = await context.HostLock.WaitAsync(TimeSpan.FromSeconds(10), lifetime.Token); }
            catch (OperationCanceledException) { return; }
            if (locked) await LaunchAcceptedLinksAsync();
            var executable = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Evnevan.exe");
            // When no restart is asked for or TryRestart fails, the stopped box is awaited before
            // the window closes.
            if (!restart || !WindowLifecycle.TryRestart(executable, startArguments, restarts,
                    Environment.TickCount64, Process.Start))
                await pageStop.ShowBoxAsync();
        }
        finally
        {
            // Runs on every path, including a cancelled lock wait, so a stopped page never leaves
            // the window open.
            if (!closing) Close();
        }
    }

    internal Func<string?>? NextAcceptedLink { get; set; }

    /// <summary>
    /// Launches each link handed over by another process until none is left.
    /// A link that fails to launch is dropped.
    /// </summary>
    private async Task LaunchAcceptedLinksAsync()
    {
        for (; ; )
        {
            var raw = NextAcceptedLink?.Invoke();
            // The loop ends only when no supplier is set or it returns null. Each link is consumed
            // whether or not it launches.
            if (raw is null) break;
            try { await protocolLaunch.LaunchAsync(raw, lifetime.Token); }
            catch (Exception) { } // declined or rejected now; the handoff is still consumed
        }
    }

    internal bool Leaving => context.Quitting;

    internal ActivationAnswer QuitAnswer => WindowLifecycle.QuitAnswer(
        context.Quitting, Volatile.Read(in quitForUpdate));

    internal void Superseded() => OnUi(() => pageStop.Quit());  // policy agreed before; no box

    private static void TryWrite(string path, string text)
    {
        try { File.WriteAllText(path, text); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Evnevan was activated for a roblox-player: link. The link is launched under the host
    /// lock; when it cannot be, the window is brought forward and the user is told.
    /// </summary>
    public async Task HandleProtocolActivationAsync(string rawUri)
    {
        if (closing) return;
        // Waits without a timeout, so protocol launches are serialised with the close and stop
        // paths that take the same lock.
        await context.HostLock.WaitAsync();
        try
        {
            await protocolLaunch.LaunchAsync(rawUri, lifetime.Token);
        }
        catch (Exception) // incompatible, unverified and declined links all reach this shape
        {
            BringToFront();
            MessageBox.Show(this, "Evnevan could not open this Roblox link. Open Evnevan, select a verified Evnevan-managed Player, and try again.", "Evnevan Player", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            context.HostLock.Release();
        }
    }

    /// <summary>
    /// Called from the page once a frame is on screen: the first frame is shown.
    /// </summary>
    public void PageDrawn() => OnUi(() => { if (!closing) firstFrame.Show(); });

    /// <summary>
    /// Colours the layer that shows through where no page has painted.
    /// Called from the page thread.
    /// </summary>
    public void SetFrameColor(byte r, byte g, byte b) => OnUi(() =>
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Frozen, the brush is immutable and carries no change tracking.
        brush.Freeze();
        Ground.Background = brush;
    });

    /// <summary>
    /// Keeps the surface off to one side until its first frame has been shown.
    /// Called from the constructor and on every resize of the surface.
    /// </summary>
    private void KeepViewAside()
    {
        if (firstFrame.Shown) return;
        var margin = Web.Margin;
        // Before the first layout ActualWidth is 0, so the width is estimated from the window
        // width minus the surface margins.
        var width = Web.ActualWidth > 0 ? Web.ActualWidth : Width - margin.Left - margin.Right;
        viewAside.X = FirstFrame.AsideOffset(margin.Left, width);
    }

    /// <summary>
    /// The surface returns to where the window lays it out; the first-frame mark is
    /// removed on a later pass, so no edge appears.
    /// </summary>
    private void ShowFirstFrame()
    {
        if (closing) return;
        Web.RenderTransform = Transform.Identity;
        Web.InvalidateArrange();
        // Background priority runs after the layout and render passes queued now, so the mark is
        // only removed once the surface is drawn back in place.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
            () => Ground.Children.Remove(firstFrameMark));
    }

    /// <summary>A snapshot of the window for the non-blocking state poll. Marshalled to the UI thread.</summary>
    public Rpc.WindowState State => OnUi(() => new Rpc.WindowState(
        WindowState == WindowState.Maximized,
        IsActive,
        IsVisible && WindowState != WindowState.Minimized));

    public void Minimize() => OnUi(() => WindowState = WindowState.Minimized);

    public void ToggleMaximize() =>
        OnUi(() => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized);

    /// <summary>
    /// The user asked to close: a stopped page quits at once, otherwise the window
    /// closes after the reply has been sent.
    /// </summary>
    public void RequestClose()
    {
        OnUi(() =>
        {
            if (pageStop.Quit()) return;
            // A close request while one is already in progress is ignored.
            if (context.Quitting || closing) return;
            context.Quitting = true;
            _ = CloseAfterReplyAsync();
        });
    }

    /// <summary>Exit so the browser-side installer can replace the frozen folder and open it again.</summary>
    public void QuitForUpdate() => OnUi(() =>
    {
        // Set before RequestClose so CloseAfterReplyAsync skips the install-on-quit update.
        Volatile.Write(ref quitForUpdate, true);
        RequestClose();
    });

    /// <summary>
    /// Closes after the JSON-RPC reply has had a chance to flush; closing synchronously
    /// here would race the reply. The host lock is held while accepted links are launched
    /// and a pending update is installed; when the close is cancelled, all is undone.
    /// </summary>
    private async Task CloseAfterReplyAsync()
    {
        await Task.Delay(300);
        bool locked;
        try { locked = await context.HostLock.WaitAsync(TimeSpan.FromSeconds(10), lifetime.Token); }
        catch (OperationCanceledException) { return; } // the window closed while waiting
        // If the lock was not taken within 10 s, accepted links are not launched and the lock is
        // not released below, since it was never held.
        if (locked) await LaunchAcceptedLinksAsync();
        // An exit for the browser-side installer skips the install-on-quit update, because that
        // installer replaces the folder itself.
        var update = Volatile.Read(in quitForUpdate) ? null : Volatile.Read(ref appUpdateBridge);
        // The install runs on the thread pool so the UI thread keeps pumping messages while it
        // works.
        var installed = update is not null && await Task.Run(update.TryInstallOnQuit);
        // Marks this exit as an update quit so QuitAnswer reports it to other processes.
        if (installed)
            Volatile.Write(ref quitForUpdate, true);
        // Close runs the Closing handlers before it returns. If closing is still false afterwards,
        // the close was cancelled, so the update flag, the quit flag and the lock taken above are
        // rolled back and the window stays usable.
        Close();
        if (closing) return; // exit already won the race: it owns the flag and releases the lock
        Volatile.Write(ref quitForUpdate, false);
        context.Quitting = false;
        if (locked) context.HostLock.Release();
    }

    private void Quit()
    {
        context.Quitting = true;
        Close();
    }

    internal void AllowQuit() => OnUi(() => context.Quitting = true);

    private void DisposeChannel() => channel?.Dispose();

    public async Task<string?> ChooseSavePathAsync(string suggestedName, string kind) =>
        await Dispatcher.InvokeAsync(() =>
        {
            if (closing) return null;
            var extension = Path.GetExtension(suggestedName);
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = suggestedName,
                DefaultExt = extension,
                Filter = $"{kind} (*{extension})|*{extension}",
                AddExtension = true,
                OverwritePrompt = true
            };
            return dialog.ShowDialog(this) == true ? dialog.FileName : null;
        }, System.Windows.Threading.DispatcherPriority.Normal).Task;

    /// <summary>
    /// The signals that the work area or the monitor may have changed.
    /// </summary>
    private nint WatchWorkArea(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        switch (message)
        {
            case WM_GETMINMAXINFO:
                // Windows is about to read the minimum: lower it to the work area first.
                LowerMinimumToWorkArea();
                break;
            case WM_ENTERSIZEMOVE:
                inSizeMove = true;
                break;
            case WM_EXITSIZEMOVE:
                inSizeMove = false;
                if (refitWanted) RequestRefit();
                break;
            case WM_WINDOWPOSCHANGED:
                // Moved onto another display: take that display's work area and minimum.
                if (WindowInterop.MonitorOf(hwnd) != fittedMonitor)
                    RequestRefit();
                break;
            case WM_DISPLAYCHANGE:
            case WM_DPICHANGED:
                RequestRefit();
                break;
            case WM_SETTINGCHANGE when wParam == SPI_SETWORKAREA: // the taskbar's edge and size
                RequestRefit();
                break;
        }
        // handled stays false, so WPF and the other hooks still process every message.
        return IntPtr.Zero;
    }

    /// <summary>
    /// Schedules one fit. The work area is never read inside the message that reports it
    /// changed: raising the minimum there would fight the resize in progress. A move is
    /// held to its end.
    /// </summary>
    private void RequestRefit()
    {
        // refitWanted merges any number of requests into one fit, and refitQueued keeps at most
        // one dispatch pending. If a move begins before the queued fit runs, the fit is dropped
        // and WM_EXITSIZEMOVE requests it again.
        refitWanted = true;
        if (refitQueued || inSizeMove || closing) return;
        refitQueued = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, () =>
        {
            refitQueued = false;
            // Leaves refitWanted set during a move so the end of the move replays the fit.
            if (inSizeMove || !refitWanted) return;
            refitWanted = false;
            FitToWorkArea(firstShow: false);
        });
    }

    /// <summary>
    /// Fits the window to its current work area and monitor: the minimum follows the
    /// work area, and a normal window is placed back inside it. On the first show, a
    /// maximized or minimized window has its restore bounds fitted instead.
    /// </summary>
    private void FitToWorkArea(bool firstShow)
    {
        if (closing || hwnd == nint.Zero) return;
        // Before the HwndSource exists there is no scale, and the fit is skipped.
        if (DeviceScale() is not { } scale) return;
        if (!WindowInterop.TryGetWorkArea(hwnd, out var monitor,
            out var workArea, out _)) return;

        // Recorded so WM_WINDOWPOSCHANGED can tell when the window has crossed to another display.
        fittedMonitor = monitor;
        var minimum = WindowFit.Minimum(designMinimum, workArea, scale);
        // The fit sets the minimum in both directions. This is where a minimum lowered for a small
        // display is raised again.
        MinWidth = minimum.Width;
        MinHeight = minimum.Height;

        if (WindowState == WindowState.Normal)
        {
            var current = WindowInterop.GetBounds(hwnd);
            var fitted = WindowFit.Place(current, workArea, firstShow);
            // Bounds are written only when they differ, so a fit that changes nothing does not
            // cause a move of its own.
            if (fitted != current)
                WindowInterop.SetBounds(hwnd, fitted);
        }
        else if (firstShow)
        {
            // Maximized or minimized; either way, the restore rectangle is the size taken.
            var placement = RestoreBounds;
            if (placement.IsEmpty) return;
            // RestoreBounds is in device-independent units and the work area is in device pixels.
            // At 150 % scaling, a 1000×700 restore rectangle becomes 1500×1050 pixels, and the
            // fitted result is divided back.
            var device = new Int32Rect(
                (int)Math.Round(placement.X * scale.DpiScaleX),
                (int)Math.Round(placement.Y * scale.DpiScaleY),
                (int)Math.Round(placement.Width * scale.DpiScaleX),
                (int)Math.Round(placement.Height * scale.DpiScaleY));
            var fitted = WindowFit.Place(device, workArea, firstShow: true);
            if (fitted == device) return;
            Width = fitted.Width / scale.DpiScaleX;
            Height = fitted.Height / scale.DpiScaleY;
            Left = fitted.X / scale.DpiScaleX;
            Top = fitted.Y / scale.DpiScaleY;
        }
    }

    /// <summary>
    /// Lowers the minimum to the current work area when Windows asks for it, so the window
    /// is never held larger than its display. It only lowers; raising waits for the fit.
    /// </summary>
    private void LowerMinimumToWorkArea()
    {
        if (closing || hwnd == nint.Zero) return;
        if (DeviceScale() is not { } scale) return;
        if (!WindowInterop.TryGetWorkArea(hwnd, out _, out var workArea, out _)) return;
        var minimum = WindowFit.Minimum(designMinimum, workArea, scale);
        // Only lowers. Raising here, while Windows is reading the limits, would fight a resize in
        // progress.
        if (MinWidth > minimum.Width) MinWidth = minimum.Width;
        if (MinHeight > minimum.Height) MinHeight = minimum.Height;
    }

    private DpiScale? DeviceScale()
    {
        if (source?.CompositionTarget is not { } target) return null;
        // The diagonal of TransformToDevice is the DPI scale: 1.0 at 96 DPI, 1.5 at 144 DPI.
        return new DpiScale(target.TransformToDevice.M11, target.TransformToDevice.M22);
    }

    private void PostWindowState()
    {
        var state = State;
        if (state == lastPosted) return;
        lastPosted = state;
        context.Events.Post("window", state);
    }

    /// <summary>
    /// Dispatcher.Invoke blocks the calling thread until the work is done. On the UI thread the
    /// work runs directly.
    /// </summary>
    private T OnUi<T>(Func<T> work) =>
        Dispatcher.CheckAccess() ? work() : Dispatcher.Invoke(work);
    private void OnUi(Action work)
    {
        if (Dispatcher.CheckAccess()) work();
        else Dispatcher.Invoke(work);
    }

    internal bool RobloxRunning()
    {
        try
        {
            // Any of these failures is read as the client not running.
            return presence.Running();
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception
            or UnauthorizedAccessException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Hands the window over to a caption drag at the cursor while the primary button
    /// is still held.
    /// </summary>
    public void BeginDrag()
    {
        // Input priority runs the drag check ahead of normal work queued behind it.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            // The button may have been released during the dispatch, or the window
            // closed; neither means the window should be moved.
            if (closing || hwnd == IntPtr.Zero || WindowState == WindowState.Minimized
                || !WindowInterop.IsPrimaryButtonDown())
                return;
            WindowInterop.BeginCaptionDrag(hwnd);
        });
    }

    public void BringToFront()
    {
        OnUi(() =>
        {
            // A stopped page handles this itself.
            if (pageStop.BringForward()) return;
            if (closing) return;
            // It may have been sent to the tray while still on its first frame.
            Web.Visibility = Visibility.Visible;
            if (!IsVisible)
            {
                Show();
                RequestRefit(); // the display may have changed with it away
            }
            if (WindowState == WindowState.Minimized)
                WindowInterop.Restore(hwnd);
            // ShowActivated is false in test mode, where the window is never pushed to the
            // foreground.
            if (ShowActivated)
            {
                Activate();
                WindowInterop.SetForeground(hwnd);
            }
            ResumePage(); // back from the background: let the renderer run again
        });
    }

    internal IReadOnlyList<TrayItem> OverlayTrayItems => OverlayModule.Controller(context).TrayItems;

    internal IReadOnlyList<TrayItem> AfkTrayItems => AfkModule.Controller(context).TrayItems;

    /// <summary>
    /// Connects the notification service to the tray once there is one.
    /// </summary>
    internal void AttachNotifications(TrayIcon tray)
    {
        if (context.FixtureMode) return; // Player-only; fixture mode never raises one
        var service = NotificationsModule.Service(context);
        var notifier = service.Notifier;
        // The surface delivers clicks on the tray's own thread; the notifier owns its lock.
        tray.NotificationClicked += notifier.Clicked;
        notifier.Attach(new TraySurface(tray, Dispatcher));
    }

    /// <summary>The tray's Launch command: bring the window forward and have the page attempt playing.</summary>
    internal void LaunchFromTray()
    {
        OnUi(() =>
        {
            if (closing) return;
            BringToFront();
            context.Events.PostWhenReady("main", "tray_command", new { command = "launch" });
        });
    }

    /// <summary>
    /// Closing to the tray hides the window and the surface and suspends the page.
    /// </summary>
    public void HideToTray()
    {
        OnUi(() =>
        {
            if (closing || !IsVisible) return;
            Hide();
            // The surface is hidden as well, and BringToFront makes it visible again.
            Web.Visibility = Visibility.Hidden;
            _ = SuspendPageAsync();
        });
    }

    /// <summary>
    /// Frees the renderer's CPU while the window is away. The delay gives a quick
    /// hide-and-reshow no renderer to bring back.
    /// </summary>
    private async Task SuspendPageAsync()
    {
        await Task.Delay(WindowLifecycle.SuspendDelay);
        // Checked again after the delay, because the window may have been shown again meanwhile.
        if (closing || IsVisible) return;
        if (PageView() is not { } core) return;
        if (!await WindowLifecycle.SuspendAsync(core.TrySuspendAsync, WindowLifecycle.SuspendTimeout)) return;
        // Shown again while the suspend was in flight: it is resumed at once.
        if (!closing && IsVisible) ResumePage();
    }

    private void ResumePage()
    {
        try
        {
            // Resume is only called on a suspended view.
            if (PageView() is { } core && core.IsSuspended) core.Resume();
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException) { }
    }

    /// <summary>
    /// The live page view, or null when it is not available yet.
    /// </summary>
    private CoreWebView2? PageView()
    {
        try { return Web.CoreWebView2; }
        catch (InvalidOperationException) { return null; }
    }

}
