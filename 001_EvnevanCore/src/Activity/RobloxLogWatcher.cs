namespace Evnevan.Core.Activity;

/// <summary>Whether some process still holds a log file open.</summary>
public enum FileHold
{
    /// <summary>Nothing holds the file: it may be removed.</summary>
    Free,
    /// <summary>The file is open elsewhere, or could not be checked.</summary>
    Held,
}

/// <summary>
/// Follows the Roblox Player's log files.
/// </summary>
public sealed class RobloxLogWatcher
{
    /// <summary>
    /// Whether a process still holds <paramref name="path"/> open: the file is opened
    /// without sharing, which fails while Roblox writes it. A file that cannot be opened
    /// for any reason counts as held.
    /// </summary>
    public static FileHold Probe(string path)
    {
        try
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
            return FileHold.Free;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return FileHold.Held;
        }
    }
}
