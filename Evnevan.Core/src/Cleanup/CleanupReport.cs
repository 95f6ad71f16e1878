/*
 * Holds the scan rows, each Present once it counted a file, and whether Roblox runs, plus the
 * totals one run freed, removed and skipped.
 */
namespace Evnevan.Core.Cleanup;

public sealed record CleanupReport(IReadOnlyList<CleanupItem> Items, bool RobloxRuns);

public sealed record CleanupItem(string Id, string Label, string Detail, long Bytes, int Files)
{
    public bool Present => Files > 0;
}

public sealed record CleanupResult(long BytesFreed, int Removed, int Skipped);
