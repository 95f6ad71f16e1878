using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Evnevan.Core;
using Evnevan.Desktop.Rpc;

namespace Evnevan.Desktop.Shell;

/// <summary>
/// Decides how the host recovers from failed page processes and restarts itself, with limits so a
/// failure cannot start an endless loop.
/// </summary>
internal static class WindowLifecycle
{
    internal const int MaxRestarts = 3;
    internal const string RestartedSwitch = "--restarted";
    /// <summary>
    /// GetSystemMetrics index for SM_SHUTTINGDOWN; any nonzero result means the session is ending.
    /// </summary>
    private const int SmShuttingDown = 0x2000;
    internal const string CloseErrorFile = "close-error.txt";

    internal static readonly TimeSpan PageFailureWindow = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan RendererExitWait = TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan RestartWindow = TimeSpan.FromMinutes(30);
    internal static readonly string PageStoppedMessage =
        "Evnevan's page stopped. Open Evnevan again.";

    internal static readonly TimeSpan SuspendTimeout = TimeSpan.FromSeconds(5);

    internal static readonly TimeSpan SuspendDelay = TimeSpan.FromMilliseconds(300);

    /// <summary>What to do after one of the page's processes failed.</summary>
    internal static PageRecovery OnPageFailure(
        CoreWebView2ProcessFailedKind kind,
        bool quitting,
        TimeSpan? sinceReload,
        TimeSpan? sinceRestart,
        TimeSpan? sinceRendererEnded,
        int recentRestarts = 0)
    {
        // A null time means the event never happened, so it is never recent.
        static bool Recent(TimeSpan? since, TimeSpan window) => since is { } at && at < window;

        // While quitting, a failing page is expected and is not recovered.
        if (quitting)
        {
            return PageRecovery.None;
        }

        // Escalating means a rebuild, unless the app restarted under 60 s ago or has restarted
        // three times in the last half hour. Then it quits, because another rebuild could loop.
        var rebuild = Recent(sinceRestart, PageFailureWindow) || recentRestarts >= MaxRestarts
            ? PageRecovery.Stop
            : PageRecovery.Restart;

        // A renderer exit is reloaded first, and a second exit within 60 s of a reload escalates.
        // For a hang, an end under 10 s ago is still being awaited. Otherwise the renderer is
        // ended, unless a reload or an end happened in the last 60 s. A browser exit always
        // escalates.
        return kind switch
        {
            CoreWebView2ProcessFailedKind.RenderProcessExited
                => Recent(sinceReload, PageFailureWindow) ? rebuild : PageRecovery.Reload,

            CoreWebView2ProcessFailedKind.RenderProcessUnresponsive
                => Recent(sinceRendererEnded, RendererExitWait)
                    ? PageRecovery.None
                    : (Recent(sinceReload, PageFailureWindow)
                        || Recent(sinceRendererEnded, PageFailureWindow)
                        ? rebuild
                        : PageRecovery.EndRenderer),

            CoreWebView2ProcessFailedKind.BrowserProcessExited
                => rebuild,

            _ => PageRecovery.None,
        };
    }

    /// <summary>Windows is either shutting down or signing out.</summary>
    internal static bool SessionEnding() => GetSystemMetrics(SmShuttingDown) != 0;

    /// <summary>The main window's renderer process, if it can be told apart.</summary>
    internal static int? HungRenderer(IEnumerable<WebViewProcess> processes, string source)
    {
        var matching = processes
            .Where(process => process.Renderer && process.Frames.Any(frame => frame.MainFrame && HostPolicy.IsTrustedOrigin(frame.Source, source)))
            .ToArray();

        // With none or several matches, the main window's renderer cannot be told apart, so
        // nothing is ended.
        return matching is [var only] ? only.ProcessId : null;
    }

    /// <summary>Ends the main window's renderer process, if it is a WebView2 one.</summary>
    internal static async Task<bool> TryEndHungRendererAsync(Task<CoreWebView2Environment> environment, string source)
    {
        try
        {
            var processes = (await (await environment)
                .GetProcessExtendedInfosAsync())
                .Select(process => new WebViewProcess(
                    process.ProcessInfo.ProcessId,
                    process.ProcessInfo.Kind == CoreWebView2ProcessKind.Renderer,
                    process.AssociatedFrameInfos
                        .Select(frame => new WebViewFrame(
                            frame.FrameKind == CoreWebView2FrameKind.MainFrame,
                            frame.Source))
                        .ToList()));

            if (HungRenderer(processes, source) is not { } target)
            {
                return false;
            }

            using var process = System.Diagnostics.Process.GetProcessById(target);
            // Only a WebView2 process is killed, even if the id now names some other process.
            if (!process.ProcessName.Equals("msedgewebview2", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            process.Kill();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Restarts in the last half hour.</summary>
    internal static int RecentRestarts(IReadOnlyList<long> restarts, long now) =>
        restarts.Count(at => now - at < RestartWindow.TotalMilliseconds);

    /// <summary>Reads the restart switch back, with the restart times only its second form carries.</summary>
    /// <remarks>
    /// Anything that does not fit is unreadable, because this is how the app restarts
    /// itself and a wrong answer here is the loop that never ends.
    /// </remarks>
    internal static bool TryReadRestarted(
        string argument,
        out IReadOnlyList<long> restarts)
    {
        // Restarts stay empty for the bare switch and for every unreadable form.
        restarts = Array.Empty<long>();
        if (argument == RestartedSwitch)
        {
            return true;
        }

        if (!argument.StartsWith($"{RestartedSwitch}=", StringComparison.Ordinal))
        {
            return false;
        }

        var times = argument[(RestartedSwitch.Length + 1)..].Split(',');
        // More than three times never comes from RestartArguments. "--restarted=" splits into one
        // empty string, which fails to parse below.
        if (times.Length > MaxRestarts)
        {
            return false;
        }

        var parsed = new long[times.Length];
        for (var index = 0; index < times.Length; index++)
        {
            // NumberStyles.None accepts digits only, so a sign, space or separator makes the
            // switch unreadable.
            if (!long.TryParse(
                    times[index],
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out parsed[index]))
            {
                return false;
            }
        }

        restarts = parsed;
        return true;
    }

    /// <summary>
    /// The arguments for the replacement process.
    ///
    /// The old restart and activation switches are dropped, and the restart times of the
    /// last half hour, this one included, are passed on, at most three of them.
    /// </summary>
    internal static string[] RestartArguments(
        IReadOnlyList<string> arguments,
        IReadOnlyList<long> restarts,
        long now)
    {
        // Example: with now 2,000,000 and restarts 100,000, 500,000 and 1,900,000, the first is
        // dropped because it is 1,900,000 ms old. The result is 500,000, 1,900,000, 2,000,000.
        var times = restarts.Where(at => now - at < RestartWindow.TotalMilliseconds).ToList();
        times.Add(now);

        // Keeps the latest three, the most TryReadRestarted accepts.
        var kept = times.ToArray()[^Math.Min(MaxRestarts, times.Count)..];
        // The replacement gets exactly one restart switch and no activation from this launch.
        var next = arguments
            .Where(argument =>
                !TryReadRestarted(argument, out _) &&
                !ProtocolActivation.TryParseActivation([argument], out _))
            .ToList();
        next.Add($"{RestartedSwitch}=" + string.Join(",", kept.Select(at => at.ToString(System.Globalization.CultureInfo.InvariantCulture))));
        return next.ToArray();
    }

    /// <summary>
    /// Starts the replacement process; false when it could not be started.
    /// </summary>
    internal static bool TryRestart(
        string executable,
        IReadOnlyList<string> arguments,
        IReadOnlyList<long> restarts,
        long now,
        Func<System.Diagnostics.ProcessStartInfo, IDisposable?> start)
    {
        // Each argument goes into ArgumentList on its own, so a value with spaces stays one
        // argument.
        var info = new System.Diagnostics.ProcessStartInfo(executable) { UseShellExecute = false };
        foreach (var argument in RestartArguments(arguments, restarts, now))
        {
            info.ArgumentList.Add(argument);
        }

        try
        {
            // Only whether a process started matters, so the returned handle is disposed at once;
            // null means it did not start.
            using var started = start(info);
            return started is not null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The answer given while this instance quits: updating or leaving, and none when it
    /// is not quitting.
    /// </summary>
    internal static ActivationAnswer QuitAnswer(bool quitting, bool forUpdate) =>
        !quitting ? ActivationAnswer.None
            : forUpdate ? ActivationAnswer.Updating
            : ActivationAnswer.Leaving;

    /// <summary>
    /// Runs every step the close needs, each on its own.
    ///
    /// A later step is run whether or not an earlier one failed. Anything that did throw
    /// is written to <paramref name="record"/>.
    /// </summary>
    internal static void Release(string record, params Action[] steps)
    {
        var failures = new List<Exception>();
        foreach (var step in steps)
        {
            try
            {
                step();
            }
            catch (Exception exception)
            {
                failures.Add(exception);
            }
        }

        if (failures.Count == 0)
        {
            return;
        }

        try
        {
            // Each failure is written in full, separated by a blank line.
            File.WriteAllText(record, string.Join(Environment.NewLine + Environment.NewLine, failures));
        }
        catch (Exception)
        {
            // Nothing is left to report the failure with.
        }
    }

    /// <summary>
    /// What to do with the Close button: hide the window to the tray or close it.
    /// </summary>
    internal static Task CloseAsync(HostContext context) =>
        CloseAsync(
            context.Window,
            () => LaunchAfter(context.Core),
            RobloxPresenceHost.For(context).MayRun);

    /// <summary>
    /// Waits up to <paramref name="limit"/> for a suspend; false when it failed, threw or
    /// took longer.
    /// </summary>
    internal static Task<bool> SuspendAsync(Func<Task<bool>> trySuspend, TimeSpan limit)
    {
        async Task<bool> Held()
        {
            Task<bool> attempt;
            try
            {
                // trySuspend may throw before it returns a task.
                attempt = trySuspend();
            }
            catch (Exception exception) when (exception is COMException or InvalidOperationException)
            {
                return false;
            }

            // Observes a late failure, so it is not left unobserved.
            _ = attempt.ContinueWith(
                done => done.Exception,
                default,
                TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.Default);

            // If the delay wins, the attempt keeps running but counts as failed. A faulted or
            // cancelled attempt gives false, because Result is read only after a successful
            // completion.
            return await Task.WhenAny(attempt, Task.Delay(limit)) == attempt
                && attempt.IsCompletedSuccessfully && attempt.Result;
        }

        return Held();
    }

    internal static async Task CloseAsync(IMainWindowHost window, Func<string?> launchAfter, Func<bool> robloxMayRun)
    {
        bool hide;
        try
        {
            // A file read, off the UI thread.
            hide = await Task.Run(() => HidesToTray(launchAfter(), robloxMayRun()));
        }
        catch (Exception)
        {
            // Keep the app running when the setting cannot be read.
            hide = true;
        }

        if (hide)
        {
            window.HideToTray();
        }
        else
        {
            window.RequestClose();
        }
    }

    /// <summary>Whether a close takes the window away instead of quitting.</summary>
    internal static bool HidesToTray(string? after, bool robloxMayRun) =>
        robloxMayRun || after is not ("minimize" or "stay" or "close");

    internal static string? LaunchAfter(CoreService core)
    {
        try
        {
            // A key missing at any level gives null, which hides to the tray; a value that is not
            // a string throws and is caught.
            return core.LoadStateSnapshot()["preferences"]?["launch"]?["after"]?.GetValue<string>();
        }
        catch (Exception)
        {
            return null;
        }
    }

    [DllImport("user32.dll", EntryPoint = "GetSystemMetrics")]
    private static extern int GetSystemMetrics(int index);
}
