using Evnevan.Core.Activity;

namespace Evnevan.Core.Cleanup;

public sealed class CleanupOptions
{
    /// <summary>
    /// Walked four folder levels deep for leftover temporary files. Top-level folders named
    /// webview, Player or Updates are never entered.
    /// </summary>
    public required string DataRoot { get; init; }
    /// <summary>
    /// Game pictures are looked for under its games and gallery folders, guide pictures under
    /// guides.
    /// </summary>
    public required string PublicRoot { get; init; }
    /// <summary>
    /// A throw counts as Roblox running.
    /// </summary>
    public required Func<bool> RobloxRunning { get; init; }
    /// <summary>Where Roblox writes its log files.</summary>
    public IReadOnlyList<string> RobloxLogRoots { get; init; } = Array.Empty<string>();
    /// <summary>Where Roblox keeps media it downloaded for games.</summary>
    public IReadOnlyList<string> RobloxCacheRoots { get; init; } = Array.Empty<string>();
    /// <summary>Keeps the setup backups; null leaves that row out.</summary>
    public CoreService? Core { get; init; }
    /// <summary>Called after game pictures were removed.</summary>
    public Action? ArtRemoved { get; init; }
    /// <summary>Logs Evnevan is writing or following right now; never removed.</summary>
    public Func<IReadOnlyCollection<string>> TailedLogs { get; init; } = static () => Array.Empty<string>();
    /// <summary>
    /// Only old logs this reports as Free are removed.
    /// </summary>
    public Func<string, FileHold> Probe { get; init; } = RobloxLogWatcher.Probe;
    /// <summary>
    /// Sets the age cutoffs: logs older than 3 days, temporary files older than 1 hour.
    /// </summary>
    public Func<DateTimeOffset> Clock { get; init; } = static () => DateTimeOffset.UtcNow;
    /// <summary>Time spent clearing one run; the rest waits for the next run if needed.</summary>
    public TimeSpan RunBudget { get; init; } = TimeSpan.FromSeconds(90);
    /// <summary>Time spent measuring everything; the numbers are an estimate.</summary>
    public TimeSpan ScanBudget { get; init; } = TimeSpan.FromSeconds(20);
    /// <summary>How often an in-flight run checks whether Roblox was started.</summary>
    public TimeSpan RobloxCheckInterval { get; init; } = TimeSpan.FromMilliseconds(250);
}
