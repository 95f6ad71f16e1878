using System;
using System.IO;
using System.Security;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Evnevan.Core;
using Evnevan.Desktop.Rpc;

namespace Evnevan.Desktop.Shell;

// The one place Windows' Run key is read or written, kept in step
// with the start-with-Windows preference.
public sealed partial class StartupRegistration
{
    public const string ValueName = "Evnevan";

    // The switch a start from the Run key passes.
    public const string BackgroundSwitch = "--background";

    private readonly IStartupRegistry registry;
    private readonly string executable;
    /// <summary>
    /// Null until the preference has been applied once. After that, Started does nothing.
    /// </summary>
    private bool? known;
    private readonly object gate = new();

    // The repair last queued, so a caller can wait for it.
    internal Task Pending { get; private set; } = Task.CompletedTask;

    public StartupRegistration(IStartupRegistry registry, string executable)
    {
        this.registry = registry;
        this.executable = executable;
    }

    /// <summary>
    /// The path is quoted so one with spaces stays a single token. For example: "C:\Program
    /// Files\App\app.exe" --background.
    /// </summary>
    public string Command => "\"" + executable + "\" " + BackgroundSwitch;

    // Applies the preference once: writes the command when wanted, and when
    // not, removes only a value that names this executable.
    public void Started(bool? enabled)
    {
        lock (gate)
        {
            // A null preference leaves known unset, so a later call that has a value still applies
            // it.
            if (known is not null || enabled is not bool wanted)
            {
                return;
            }

            try
            {
                var current = registry.Read(ValueName);
                if (wanted)
                {
                    // The value is compared first so an unchanged one is not rewritten.
                    if (current != Command)
                    {
                        registry.Write(ValueName, Command);
                    }
                }
                else if (NamesExecutable(current, executable))
                {
                    registry.Delete(ValueName);
                }

                // Set only after the registry agreed, so a failure is tried
                // again on the next call.
                known = wanted;
            }
            catch (Exception exception) when (exception is UnauthorizedAccessException or SecurityException or IOException)
            {
                // Unreadable or unwritable: keep what the value does now.
            }
        }
    }

    // Whether the command's first token, quoted or not, is a fully qualified
    // path to the executable.
    internal static bool NamesExecutable(string command, string executable)
    {
        // A null, empty or whitespace-only command names nothing.
        var trimmed = command?.TrimStart();
        if (string.IsNullOrEmpty(trimmed))
        {
            return false;
        }

        string token;
        if (trimmed[0] == '"')
        {
            // An opening quote with no closing quote names nothing.
            var close = trimmed.IndexOf('"', 1);
            if (close < 0)
            {
                return false;
            }

            token = trimmed.Substring(1, close - 1);
        }
        else
        {
            var space = trimmed.IndexOf(' ');
            // Unquoted, the token ends at the first space. C:\Program Files\app.exe yields
            // C:\Program, which does not match.
            token = space < 0 ? trimmed : trimmed.Substring(0, space);
        }

        try
        {
            // A relative or bare name never matches. GetFullPath folds forms such as
            // C:\a\..\b\app.exe into C:\b\app.exe before the case-blind compare.
            return Path.IsPathFullyQualified(token) &&
                string.Equals(Path.GetFullPath(token), Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    // Removes the value only when it names this executable; a value that
    // names another program stays.
    public static void Unregister(IStartupRegistry registry, string executable)
    {
        try
        {
            if (NamesExecutable(registry.Read(ValueName), executable))
            {
                registry.Delete(ValueName);
            }
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or SecurityException or IOException)
        {
        }
    }

    public static StartupRegistration Watch(HostContext context, IStartupRegistry registry, string executable)
    {
        var registration = new StartupRegistration(registry, executable);

        // Repairs run one at a time, off the thread that reported the save.
        var queue = new SemaphoreSlim(1, 1);

        async Task Repair(Action<bool?> apply)
        {
            await queue.WaitAsync().ConfigureAwait(false);
            try
            {
                // The preference is read inside the slot, so each repair sees the state as of its
                // own turn.
                apply(StartWithWindows(context.Core));
            }
            finally
            {
                queue.Release();
            }
        }

        // The first repair runs at once; each save queues another.
        registration.Pending = Task.Run(() => Repair(registration.Started));
        // Pending always points at the newest repair. A save whose preference cannot be read
        // queues a repair that does nothing.
        context.StateSaved += () => registration.Pending = Task.Run(() => Repair(enabled =>
        {
            if (enabled is bool wanted)
            {
                registration.Saved(wanted);
            }
        }));

        return registration;
    }

    private static bool? StartWithWindows(CoreService core)
    {
        try
        {
            // Null when the preferences, the key or the state cannot be read. Started then waits
            // for a later call.
            return core.LoadStateSnapshot()["preferences"]?["startWithWindows"]?.GetValue<bool>();
        }
        catch (Exception)
        {
            return null;
        }
    }
}
