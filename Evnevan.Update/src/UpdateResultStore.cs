using System.Text.Json;

namespace Evnevan.Update;

/// <summary>
/// The updater's result, left in <c>Updates/install-result.json</c> under the data root and read
/// once by the next start; the reopen request a second launch leaves while the app quits for an
/// update; and the pruning of old downloads and staged updaters.
/// </summary>
public static class UpdateResultStore
{
    private static readonly TimeSpan KeepStaging = TimeSpan.FromDays(2);

    private static string ResultFile(string dataRoot) => Path.Combine(dataRoot, "Updates", "install-result.json");
    private static string ReopenFile(string dataRoot) => Path.Combine(dataRoot, "Updates", "reopen");

    public static void Write(string dataRoot, UpdateInstallResult result)
    {
        Directory.CreateDirectory(Path.Combine(dataRoot, "Updates"));
        File.WriteAllBytes(ResultFile(dataRoot), JsonSerializer.SerializeToUtf8Bytes(result));
    }

    /// <summary>The result left behind, removed as it is read; null when there is none or it is unreadable.</summary>
    public static UpdateInstallResult? TryConsume(string dataRoot)
    {
        var path = ResultFile(dataRoot);
        try
        {
            var bytes = File.ReadAllBytes(path);
            File.Delete(path);
            return JsonSerializer.Deserialize<UpdateInstallResult>(bytes);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public static void RequestReopen(string dataRoot)
    {
        Directory.CreateDirectory(Path.Combine(dataRoot, "Updates"));
        File.WriteAllBytes(ReopenFile(dataRoot), []);
    }

    /// <summary>True once for each reopen request.</summary>
    public static bool TakeReopenRequest(string dataRoot)
    {
        if (!File.Exists(ReopenFile(dataRoot))) return false;
        File.Delete(ReopenFile(dataRoot));
        return true;
    }

    /// <summary>Removes download and updater folders under <c>Updates</c> untouched for two days.</summary>
    public static void PruneStaging(string dataRoot, DateTimeOffset now)
    {
        var updates = new DirectoryInfo(Path.Combine(dataRoot, "Updates"));
        if (!updates.Exists) return;
        foreach (var folder in updates.EnumerateDirectories())
        {
            try
            {
                if (now - folder.LastWriteTimeUtc > KeepStaging && (folder.Attributes & FileAttributes.ReparsePoint) == 0)
                    folder.Delete(true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }
}
