using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Evnevan.Desktop.Shell;
using Evnevan.Update;

namespace Evnevan.Desktop;

/// <summary>
/// What a launch owes the user. Both shapes meet here so the data root they
/// check, the instance lock, the link a second launch hands over, and the
/// question of whether a window is to be seen are decided from one answer.
/// </summary>
internal readonly record struct StartRequest(
    StartKind Kind,
    string? Link = null,
    bool Restarted = false,
    IReadOnlyList<long>? RestartTimes = null)
{
    /// <summary>Whether the user asked to see something.</summary>
    internal bool ShowsWindow => Kind is StartKind.Normal or StartKind.Link || Restarted;

    /// <summary>The times of the cycle's earlier starts.</summary>
    internal IReadOnlyList<long> Restarts => RestartTimes ?? [];
}

/// <summary>
/// The application, alone. It owns the single-instance lock, reads the launch
/// arguments, and forwards them to the window; it knows nothing about how the
/// player works.
/// </summary>
public partial class App : Application
{
    private static readonly TimeSpan RestartWait = TimeSpan.FromSeconds(30);

    private Mutex? singleInstance;
    private ProtocolActivationInbox? activationInbox;
    private TrayIcon? tray;
    private bool activationDrainRunning;
    private bool activationUiReady;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Taken before base startup and passed on only for restarted starts.
        var startedAt = Environment.TickCount64;
        base.OnStartup(e);

        if (e.Args is ["--unregister-on-uninstall"])
        {
            StartupRegistration.Unregister(
                new WindowsRunKey(),
                Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Evnevan.exe"));
            // A failed play-link cleanup is ignored so that protocol unregistration still runs.
            // The exit code reflects only that second step.
            try
            {
                PlayLinks.ForCurrentInstallation(
                    Path.Combine(
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.LocalApplicationData
                        ),
                        "Evnevan"
                    ),
                    () => false
                ).Uninstall();
            }
            catch (Exception)
            {
            }
            try
            {
                if (!InstalledIdentity.FromCurrentProcess().IsInstalled)
                    throw new InvalidOperationException(
                        "Stable installation required."
                    );
                ProtocolRegistration.ForCurrentInstallation(
                    () => false
                ).UnregisterCandidate();
                Shutdown(0);
            }
            catch (Exception)
            {
                Shutdown(1);
            }
            // Returns before the instance lock is taken, so cleanup runs even while another copy
            // holds it.
            return;
        }

        if (e.Args is [Overlay.OverlaySurface.CheckSwitch])
        {
            Shutdown(Overlay.OverlaySurface.CompositionControlWorks() ? 0 : 1);
            return;
        }

        var start = ReadArguments(e.Args, false);
        if (start.Kind == StartKind.Invalid)
        {
            MessageBox.Show(
                "Evnevan could not open this link. Use a Roblox Play link or open Evnevan normally.",
                "Evnevan Player",
                MessageBoxButton.OK,
                MessageBoxImage.Warning
            );
            Shutdown(1);
            return;
        }
        string? rawUri = start.Link;

        var dataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Evnevan"
        );
        dataRoot = Path.GetFullPath(dataRoot);
        // The lock name is "Local\Evnevan-" plus the first 20 of the 64 hex digits of a SHA-256 of
        // the upper-cased full data path. Paths that differ only in case or spelling therefore
        // share one lock, and the Local\ prefix limits it to the current session.
        var name =
            @"Local\Evnevan-"
            + Convert
                .ToHexString(
                    SHA256.HashData(Encoding.UTF8.GetBytes(dataRoot.ToUpperInvariant()))
                )[..20];
        // When the mutex already exists, the initial-ownership request has no effect and created
        // is false. OwnsInstance then decides whether to wait.
        singleInstance = new Mutex(true, name, out var created);
        created = OwnsInstance(
            singleInstance,
            created,
            start.Restarted,
            RestartWait
        );
        if (!created)
        {
            var exchange = HandOverOrTakeOver(
                () => HandOver(dataRoot, rawUri, start.ShowsWindow),
                () => OwnsInstance(singleInstance, false, true, RestartWait)
            );
            if (exchange != Handover.TakesOver)
            {
                if (exchange == Handover.LeftToUpdater)
                    UpdaterHandoff.RequestReopen();
                // Only a lost link is reported. A show request that fails ends silently.
                if (exchange == Handover.NotTaken && rawUri is not null)
                    MessageBox.Show(
                        "Evnevan could not pass this Roblox link to the open app. "
                            + "Close and reopen Evnevan, then try again.",
                        "Evnevan Player",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                Shutdown();
                return;
            }
        }

        try
        {
            Directory.CreateDirectory(dataRoot);
            var inbox = activationInbox = new ProtocolActivationInbox(dataRoot);
            // BeginInvoke queues each handler on the UI dispatcher instead of running it inline.
            inbox.Enqueued += () => Dispatcher.BeginInvoke(
                () => _ = DrainPendingActivationsAsync()
            );
            inbox.ShowRequested += () => Dispatcher.BeginInvoke(
                () =>
                {
                    if (MainWindow is MainWindow visibleWindow)
                        visibleWindow.BringToFront();
                }
            );
            inbox.Superseded += () => Dispatcher.BeginInvoke(
                () =>
                {
                    if (MainWindow is MainWindow shuttingDown)
                        shuttingDown.Superseded();
                }
            );
            // No link is handled until activationUiReady is set below, so this launch's own link
            // stays in the queue until the window exists.
            if (rawUri is not null)
                inbox.Enqueue(rawUri);
            inbox.StartPrimary();
            var updateTask = AppUpdateBridge.CreateForCurrentProcessAsync(dataRoot);
            var window = new MainWindow(
                dataRoot,
                null,
                0,
                false,
                updateTask,
                e.Args,
                start.Restarted ? startedAt : null,
                start.Restarts
            );
            MainWindow = window;
            // Reads window.QuitAnswer on every call rather than capturing its current value.
            inbox.QuitAnswer = () => window.QuitAnswer;
            // Each accepted link asks for the next one still queued.
            window.NextAcceptedLink = () =>
                inbox.TryDequeue(out var next) ? next : null;

            window.Closed += (_, _) => Shutdown();
            SessionEnding += (_, _) => window.AllowQuit();

            tray = new TrayIcon(
                command =>
                {
                    switch (command)
                    {
                        case TrayCommand.Open:
                            window.BringToFront();
                            break;
                        case TrayCommand.Launch:
                            window.LaunchFromTray();
                            break;
                        case TrayCommand.Quit:
                            window.RequestClose();
                            break;
                    }
                },
                window.RobloxRunning,
                TrayIcon.AppIcon()
            );
            tray.AddItems(window.OverlayTrayItems);
            tray.AddItems(window.AfkTrayItems);
            window.AttachNotifications(tray);
            tray.Show();
            if (start.ShowsWindow)
                window.Show();
            activationUiReady = true;
            // Enqueued events raised before the flag was set were dropped by the guard, so one
            // drain is started here to pick them up.
            Dispatcher.BeginInvoke(() => _ = DrainPendingActivationsAsync());
        }
        catch (Exception)
        {
            MessageBox.Show(
                "Evnevan could not start. Check the installation and try again.",
                "Evnevan Player"
            );
            Shutdown(1);
        }
    }

    internal static StartRequest ReadArguments(
        IReadOnlyList<string> args,
        bool testMode)
    {
        // The restart token travels last; what comes before it is read as a
        // launch of its own. A second token makes the restart invalid.
        if (
            args.Count > 0
            && WindowLifecycle.TryReadRestarted(
                args[^1],
                out var restartTimes
            )
        )
        {
            // The arguments before the token are read again as a launch of their own. For example,
            // ["--background", token] becomes a restarted Background start.
            var relaunch = args.Take(args.Count - 1).ToArray();
            var relaunched = relaunch.Any(a =>
                WindowLifecycle.TryReadRestarted(a, out _)
            )
                ? new StartRequest(StartKind.Invalid)
                : ReadArguments(relaunch, testMode);
            if (relaunched.Kind is not (StartKind.Normal or StartKind.Background))
                // A restart only reopens the app; it never replays a link or
                // anything else it cannot reopen.
                return new StartRequest(StartKind.Invalid);
            return relaunched with { Restarted = true, RestartTimes = restartTimes };
        }

        if (args.Count == 0)
            return new(StartKind.Normal);

        if (ProtocolActivation.TryParseActivation(args, out var uri))
            return new(StartKind.Link, uri);

        if (args is [StartupRegistration.BackgroundSwitch])
            return new(StartKind.Background);

        // Test mode tolerates extra arguments. For example, ["x", "--background"] reads as
        // Background in test mode and as Invalid otherwise.
        return testMode
            ? new(
                args.Contains(
                    StartupRegistration.BackgroundSwitch,
                    StringComparer.Ordinal
                )
                    ? StartKind.Background
                    : StartKind.Normal
            )
            : new(StartKind.Invalid);
    }

    internal static bool OwnsInstance(
        Mutex mutex,
        bool created,
        bool replacing,
        TimeSpan wait)
    {
        // A first copy already owns the lock. A copy that is not a restart never waits and becomes
        // a secondary.
        if (created || !replacing)
            return created;
        try
        {
            return mutex.WaitOne(wait);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex still passes ownership to this waiter, so it counts as acquired.
            return true;
        }
    }

    internal static Handover HandOverOrTakeOver(
        Func<ActivationAnswer> handOver,
        Func<bool> waitForLock)
    {
        var answer = handOver();
        // A primary that is leaving gives us a turn at the lock; if we do not
        // get it, the handover is asked again, at most twice.
        for (var attempts = 0;
            answer == ActivationAnswer.Leaving && attempts < 2;
            answer = handOver(), attempts++)
            if (waitForLock())
                return Handover.TakesOver;
        // A primary still Leaving after two failed waits ends as NotTaken.
        return answer switch
        {
            ActivationAnswer.Accepted => Handover.Taken,
            ActivationAnswer.Updating => Handover.LeftToUpdater,
            _ => Handover.NotTaken,
        };
    }

    private async Task DrainPendingActivationsAsync()
    {
        // The await hands control back to the dispatcher, so a second Enqueued event can arrive
        // mid-drain. This flag keeps links handled one at a time and in order.
        if (!activationUiReady
            || activationDrainRunning
            || MainWindow is not MainWindow window
            || activationInbox is null)
            return;
        activationDrainRunning = true;
        try
        {
            // Once the window is leaving, any remaining links stay in the queue.
            while (!window.Leaving
                && activationInbox.TryDequeue(out var link))
                await window.HandleProtocolActivationAsync(link);
        }
        finally
        {
            activationDrainRunning = false;
            // Links queued while this drain was running were turned away by the guard above. An
            // exception from the handler also ends the loop early, so the drain reschedules itself
            // whenever anything is still pending.
            if (!window.Leaving && activationInbox?.HasPending == true)
                Dispatcher.BeginInvoke(() => _ = DrainPendingActivationsAsync());
        }
    }

    private static ActivationAnswer HandOver(
        string dataRoot,
        string? rawUri,
        bool showsWindow)
    {
        var channel = new ProtocolActivationChannel(dataRoot);
        try
        {
            if (rawUri is not null)
            {
                // The same focus lease as below lets the primary come forward for the link.
                WindowInterop.AllowAnyForeground();
                return channel.ForwardToPrimaryAsync(rawUri)
                    .GetAwaiter()
                    .GetResult();
            }

            // A background launch with no link asks nothing. The answer None becomes NotTaken, and
            // because there is no link the copy exits without a message.
            if (!showsWindow)
                return ActivationAnswer.None;

            // The handover is our focus lease: the live process may bring its
            // own window forward.
            WindowInterop.AllowAnyForeground();
            return channel.RequestShowAsync()
                .GetAwaiter()
                .GetResult();
        }
        finally
        {
            channel
                .DisposeAsync()
                .AsTask()
                .GetAwaiter()
                .GetResult();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        tray?.Dispose();
        activationInbox?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        // The lock is never released explicitly. Closing the handle while it is still owned leaves
        // it abandoned, and a waiting restart then gets AbandonedMutexException, which
        // OwnsInstance counts as having acquired the lock.
        singleInstance?.Dispose();
        base.OnExit(e);
    }
}
