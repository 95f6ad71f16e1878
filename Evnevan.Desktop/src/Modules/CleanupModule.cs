/*
 * Answers the two cleanup requests, a scan and a run, by handing them to one CleanupService
 * obtained through context.Shared with Create as its factory. Create connects the service to the
 * data and public roots, the activity module's log roots and tailed logs, the Roblox presence host
 * and the game catalog. Requests are checked strictly before any work starts, and the work itself
 * runs through Task.Run.
 */
using System.Collections.Frozen;
using System.Text.Json;
using Evnevan.Core.Cleanup;
using Evnevan.Desktop.Rpc;
using Evnevan.Desktop.Shell;

namespace Evnevan.Desktop.Modules;

/// <summary>
/// The desktop side of cleanup: one service, two requests, a scan and a run.
/// </summary>
public sealed class CleanupModule : IRpcModule
{
    /// <summary>
    /// A run names between 1 and 16 ids, because an empty array is rejected along with one longer
    /// than this.
    /// </summary>
    private const int MaxIds = 16;
    private const string WrongIds = "Send the ids of what to clean up.";

    private readonly HostContext context;

    public IReadOnlySet<string> Methods { get; } = new[]
    {
        "cleanup_scan",
        "cleanup_run",
    }.ToFrozenSet(StringComparer.Ordinal);

    public CleanupModule(HostContext context) => this.context = context;

    /// <summary>The application-wide service.</summary>
    public static CleanupService Service(HostContext context) => context.Shared(Create);

    /// <summary>
    /// A null from ActivityModule.LogRoots becomes an empty list, so the service always gets a
    /// collection of log roots.
    /// </summary>
    private static CleanupService Create(HostContext context) =>
        new(new()
        {
            DataRoot = context.DataRoot,
            PublicRoot = context.PublicRoot,

            RobloxLogRoots = ActivityModule.LogRoots(context) ?? [],

            // Never under the fixture, which scans no real cache folders.
            RobloxCacheRoots = context.FixtureMode ? [] : CleanupService.DefaultRobloxCacheRoots(),

            // Running while the presence host may run it or, outside the
            // fixture, while another Roblox process runs.
            RobloxRunning = () => RobloxPresenceHost.For(context).MayRun() ||
                !context.FixtureMode && CleanupService.AnyProcessRuns(CleanupService.OtherRobloxProcesses),

            Core = context.Core,

            TailedLogs = () => ActivityModule.Service(context).TailedLogs(),

            // The game catalog is told when its art was removed.
            ArtRemoved = () => GamesModule.Catalog(context).ArtRemoved(),
        });

    /// <summary>
    /// Neither cleanup request takes a lock.
    /// </summary>
    public RpcLock LockFor(string method) => RpcLock.None;

    public Task<object?> DispatchAsync(string method, JsonElement args, RpcCall call)
    {
        switch (method)
        {
            case "cleanup_scan":
                // Only an empty object passes: {} is accepted, while null, an array or {"x":1}
                // throws.
                if (args.ValueKind is not JsonValueKind.Object || args.EnumerateObject().Any())
                {
                    throw new ArgumentException("This desktop action does not accept arguments.");
                }

                // Both requests run their work through Task.Run, so the task returned to the
                // caller completes when the scan or run finishes.
                return Task.Run(object? () => Service(this.context).Scan());

            case "cleanup_run":
            {
                var ids = IdsFrom(args);
                return Task.Run(object? () => Service(this.context).Run(ids));
            }

            default:
                throw new ArgumentException("Unsupported application request.");
        }
    }

    /// <summary>
    /// For example, {"ids":["a","a"]} yields the set {"a"}, while {"ids":[]}, a missing ids
    /// property or an extra property throws.
    /// </summary>
    private static IReadOnlyCollection<string> IdsFrom(JsonElement args)
    {
        if (args.ValueKind is not JsonValueKind.Object)
        {
            throw new ArgumentException(WrongIds);
        }

        JsonElement? ids = null;
        foreach (var property in args.EnumerateObject())
        {
            // Because ids is already set after the first match, a repeated "ids" property is
            // rejected the same way as any other property name.
            if (property.Name != "ids" || ids is not null)
            {
                throw new ArgumentException(WrongIds);
            }

            ids = property.Value;
        }

        if (ids is not { ValueKind: JsonValueKind.Array } array ||
            array.GetArrayLength() is > MaxIds or 0)
        {
            throw new ArgumentException(WrongIds);
        }

        var chosen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var element in array.EnumerateArray())
        {
            var id = Text(element);
            // A null from Text, meaning a non-string element, fails this test, as do strings that
            // are empty or longer than 40 characters.
            if (id is not { Length: > 0 and <= 40 })
            {
                throw new ArgumentException(WrongIds);
            }

            // The ordinal set drops repeats, so the result can be smaller than the array.
            chosen.Add(id);
        }

        return chosen;
    }

    /// <summary>
    /// Returns the text of a JSON string and null for any other kind, which leaves the rejection to
    /// IdsFrom's length check.
    /// </summary>
    private static string? Text(JsonElement value)
    {
        if (value.ValueKind is not JsonValueKind.String)
        {
            return null;
        }

        try
        {
            return value.GetString();
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }
}
