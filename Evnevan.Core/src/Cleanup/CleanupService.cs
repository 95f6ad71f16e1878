/*
 * Measures and removes groups of files on disk, one Item per report row: Roblox logs and cache,
 * saved game and guide pictures, old setup backups and leftover temporary files. Scan and Run
 * share one semaphore, so only one of them works at a time; Scan waits up to five seconds for it,
 * Run refuses at once. Each call builds a Budget that caps elapsed time and, for Run, also stops
 * as soon as Roblox is found running. FolderItem walks its roots with Walk, filters with a rule
 * built fresh per call and deletes through Delete, which re-checks links and the root before each
 * removal. BackupsItem hands both steps to CoreService.
 */
using System.Diagnostics;
using System.Security;
using System.Text.RegularExpressions;
using Evnevan.Core.Activity;

namespace Evnevan.Core.Cleanup;

public sealed partial class CleanupService
{
    /// <summary>
    /// These ids are what Run accepts and what each report row carries; they are matched ordinally,
    /// so case matters.
    /// </summary>
    public const string RobloxLogsId = "roblox-logs";
    public const string RobloxCacheId = "roblox-cache";
    public const string GameArtId = "game-art";
    public const string GuideCoversId = "guide-covers";
    public const string OldBackupsId = "old-backups";
    public const string TemporaryId = "evnevan-temp";
    /// <summary>
    /// Handed to CoreService as the number of newest automatic backups to keep.
    /// </summary>
    public const int KeptAutomaticBackups = 10;
    /// <summary>
    /// Walk counts every file it meets under one root, including those the rule rejects; past this
    /// count the rest of that root is neither measured nor removed on this call.
    /// </summary>
    public const int MaxFilesPerRoot = 500000;
    /// <summary>
    /// These messages are the texts of the exceptions Scan and Run throw, so callers can show them
    /// as they are.
    /// </summary>
    public const string CloseRoblox = "Close Roblox to clean up.";
    public const string ChooseItems = "Choose what to clean up.";
    public const string UnknownItem = "Evnevan can't clean that up.";
    public const string Busy = "Evnevan is busy with its storage. Try again in a moment.";
    /// <summary>
    /// Used both as a row's Detail and as the message Measure throws when the budget runs out;
    /// Expected treats that InvalidOperationException as a handled failure.
    /// </summary>
    private const string Unmeasured = "Evnevan couldn't look through these just now.";

    private readonly CleanupOptions options;
    private readonly IReadOnlyList<Item> items;
    /// <summary>
    /// Single slot: one Scan or Run at a time, released in each method's finally block.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public CleanupService(CleanupOptions options)
    {
        this.options = options ?? throw new ArgumentNullException(nameof(options));
        // The order here is the order of the report rows, whatever order the items are measured
        // in.
        List<Item> all =
        [
            new FolderItem(RobloxLogsId, "Old Roblox logs",
                "Log files Roblox wrote more than 3 days ago. Logs in use stay.",
                options.RobloxLogRoots, 0, OldLogs, onlyWhenPresent: true),
            new FolderItem(RobloxCacheId, "Roblox cache",
                "Pictures, sounds and models Roblox saved from games. Roblox downloads them again when a game needs them.",
                options.RobloxCacheRoots, 8,
                () => (FileInfo _) => true, onlyWhenPresent: true, large: true),
            new FolderItem(GameArtId, "Game pictures",
                "Icons and thumbnails Evnevan saved for your games. They come back when needed.",
                [Path.Combine(options.PublicRoot, "games"), Path.Combine(options.PublicRoot, "gallery")], 0,
                () => (FileInfo file) => Evnevan.Core.Games.ImageCache.IsArtFile(file.Name)
                    || Evnevan.Core.Games.GameGalleryService.IsGalleryFile(file.Name),
                removed: options.ArtRemoved),
            new FolderItem(GuideCoversId, "Guide pictures",
                "Card pictures from your Trello guides. They come back when you refresh a guide.",
                [Path.Combine(options.PublicRoot, "guides")], 0,
                () => (FileInfo file) => Evnevan.Core.Guides.TrelloCoverCache.IsCoverFile(file.Name)),
        ];
        // Without a CoreService there is no backups row at all, and Run rejects its id as unknown.
        if (options.Core is { } core)
        {
            all.Add(new BackupsItem(core));
        }
        all.Add(new FolderItem(TemporaryId, "Leftover temporary files",
            "Files Evnevan started writing but never finished.",
            [options.DataRoot], 4, LeftoverTemporary,
            enter: static (folder, depth) => depth != 1 || !NotTemporary.Contains(folder.Name)));
        items = all;
    }

    public static readonly TimeSpan LogAge = TimeSpan.FromDays(3);
    public static readonly TimeSpan TemporaryAge = TimeSpan.FromHours(1);
    public static readonly IReadOnlyList<string> OtherRobloxProcesses = ["RobloxPlayerLauncher", "RobloxStudioBeta"];

    /// <summary>
    /// Case-insensitive, and only consulted for depth-1 folders of the temporary item.
    /// </summary>
    private static readonly HashSet<string> NotTemporary = new(
        ["webview", "Player", "Updates"], StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// AttributesToSkip None also lists hidden and system files, which the default options would
    /// skip. IgnoreInaccessible drops entries that can't be read instead of throwing. Simple
    /// matching makes "*" match every name.
    /// </summary>
    private static readonly System.IO.EnumerationOptions Listing = new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.None,
        ReturnSpecialDirectories = false,
        MatchType = System.IO.MatchType.Simple,
    };

    /// <summary>
    /// Builds up to five candidate paths without checking that they exist; FolderItem hides the row
    /// when none of them is a folder. A blank LocalApplicationData or temp path just leaves its
    /// entries out.
    /// </summary>
    public static IReadOnlyList<string> DefaultRobloxCacheRoots()
    {
        List<string> roots = [];
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrEmpty(local))
        {
            roots.Add(Path.Combine(local, "Roblox", "rbx-storage"));
            roots.Add(Path.Combine(local, "RobloxPCVNG", "rbx-storage"));
        }
        string temp = Path.GetTempPath();
        if (!string.IsNullOrEmpty(temp))
        {
            foreach (string part in new[] { "http", "sounds", "videos" })
            {
                roots.Add(Path.Combine(temp, "Roblox", part));
            }
        }
        return roots;
    }

    /// <summary>
    /// Each Process handle is disposed before the count is checked. The first name with any process
    /// returns true; an empty list returns false.
    /// </summary>
    public static bool AnyProcessRuns(IReadOnlyList<string> names)
    {
        foreach (string name in names)
        {
            Process[] processes = Process.GetProcessesByName(name);
            foreach (Process process in processes)
            {
                process.Dispose();
            }
            if (processes.Length > 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Items that are not Present get no row. Expected errors become an Unmeasured row; any other
    /// exception propagates after the gate is released.
    /// </summary>
    public CleanupReport Scan()
    {
        if (!gate.Wait(TimeSpan.FromSeconds(5)))
        {
            throw new InvalidOperationException(Busy);
        }
        try
        {
            // No Roblox check while scanning, only the time limit. Because Over stays true once
            // reached, every later folder item that finds a file also throws and shows as
            // Unmeasured.
            Budget budget = new(options.ScanBudget, null, TimeSpan.Zero);
            Dictionary<Item, CleanupItem> measured = new();
            foreach (Item item in SmallFirst(items.Where(static item => item.Present)))
            {
                try
                {
                    FileTally tally = item.Measure(budget);
                    measured[item] = new CleanupItem(item.Id, item.Label, item.Detail, tally.Bytes, tally.Files);
                }
                catch (Exception error) when (Expected(error))
                {
                    // Still show a folder we can't look through, but say so: "0 bytes free" would
                    // look the same as a folder that is simply empty.
                    measured[item] = new CleanupItem(item.Id, item.Label, Unmeasured, 0, 0);
                }
            }
            // Puts the rows back into constructor order after SmallFirst changed the measuring
            // order.
            List<CleanupItem> report = items.Where(measured.ContainsKey).Select(item => measured[item]).ToList();
            return new CleanupReport(report, RobloxRuns());
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Arguments are validated before the gate is taken, so a bad request never blocks a scan.
    /// Duplicate ids are harmless, and a selected item that is not Present is passed over silently.
    /// </summary>
    public CleanupResult Run(IReadOnlyCollection<string> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        if (ids.Count == 0)
        {
            throw new ArgumentException(ChooseItems);
        }
        HashSet<string> known = items.Select(static item => item.Id).ToHashSet(StringComparer.Ordinal);
        if (ids.Any(id => id == null || !known.Contains(id)))
        {
            throw new ArgumentException(UnknownItem);
        }
        // A zero timeout returns false at once when Scan holds the gate.
        if (!gate.Wait(0))
        {
            // Never wait behind a scan: refuse instead.
            throw new InvalidOperationException(Busy);
        }
        try
        {
            // Checked inside the gate, so nothing starts while Roblox runs; a failing check also
            // counts as running.
            if (RobloxRuns())
            {
                throw new InvalidOperationException(CloseRoblox);
            }
            // Here Over also becomes true once Roblox is seen running, checked at most once per
            // RobloxCheckInterval.
            Budget budget = new(options.RunBudget, RobloxRuns, options.RobloxCheckInterval);
            FileRemoval total = default;
            foreach (Item item in SmallFirst(items.Where(item => ids.Contains(item.Id) && item.Present)))
            {
                // Items not reached after the budget ran out add nothing, not even to Skipped.
                if (budget.Over())
                {
                    break;
                }
                try
                {
                    // A failure counts every file the item still holds as skipped, not a single
                    // one-path failure: Measure still lists the files it could not remove.
                    total += item.Remove(budget);
                }
                catch (Exception error) when (Expected(error))
                {
                    total += new FileRemoval(0, 0, MeasureOrNone(item));
                }
            }
            return new CleanupResult(total.Bytes, total.Removed, total.Skipped);
        }
        finally
        {
            gate.Release();
        }
    }

    // Smaller items go first, so a run that stops early still finishes the work it can.
    private static IEnumerable<Item> SmallFirst(IEnumerable<Item> chosen) => chosen.OrderBy(static item => item.Large);

    /// <summary>
    /// Every cleanup decision about Roblox goes through here, including the one made inside Budget
    /// during a run.
    /// </summary>
    private bool RobloxRuns()
    {
        try
        {
            return options.RobloxRunning();
        }
        catch (Exception)
        {
            // When the check is unavailable, leave live files alone and say Roblox runs.
            return true;
        }
    }

    /// <summary>
    /// Uses a fresh scan budget because the run's own budget may already be over. If measuring
    /// overruns or fails, the item counts as zero skipped files.
    /// </summary>
    private int MeasureOrNone(Item item)
    {
        try
        {
            return item.Measure(new Budget(options.ScanBudget, null, TimeSpan.Zero)).Files;
        }
        catch (Exception error) when (Expected(error))
        {
            return 0;
        }
    }

    /// <summary>
    /// Budget overruns surface as InvalidOperationException and land here too. Anything else
    /// propagates to the caller.
    /// </summary>
    private static bool Expected(Exception error) =>
        error is IOException or UnauthorizedAccessException or SecurityException
            or InvalidOperationException or InvalidDataException;

    // Only logs, and only where nothing is writing or following one right now.
    private Func<FileInfo, bool> OldLogs()
    {
        // Strictly older: with the clock at T, a log written at T minus 3 days minus one second
        // qualifies, one written at exactly T minus 3 days does not.
        DateTime cutoff = options.Clock().UtcDateTime - LogAge;
        HashSet<string> tailed;
        try
        {
            // Paths are made full so they compare with FileInfo.FullName, which Walk builds from a
            // full root path. If the list or a path can't be read, the rule rejects every file and
            // nothing is measured or removed.
            tailed = options.TailedLogs().Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception error) when (Expected(error) || error is ArgumentException)
        {
            return static _ => false;
        }
        // Probe comes last, so it only sees old .log files that nothing is tailing.
        return file => file.Extension.Equals(".log", StringComparison.OrdinalIgnoreCase)
            && file.LastWriteTimeUtc < cutoff
            && !tailed.Contains(file.FullName)
            && options.Probe(file.FullName) == FileHold.Free;
    }

    private Func<FileInfo, bool> LeftoverTemporary()
    {
        DateTime cutoff = options.Clock().UtcDateTime - TemporaryAge;
        // Both the name pattern and an age of over an hour are required, so a write still in
        // progress is left alone.
        return file => TemporaryName().IsMatch(file.Name) && file.LastWriteTimeUtc < cutoff;
    }

    /// <summary>
    /// Any reparse point counts, which covers symbolic links and junctions.
    /// </summary>
    private static bool IsLink(FileSystemInfo info) => (info.Attributes & FileAttributes.ReparsePoint) != 0;

    private static bool Inside(string root, string path)
    {
        // The trailing separator stops a root such as C:\a from matching C:\ab\x. The root itself
        // is not inside, only paths below it.
        string bounded = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(bounded, StringComparison.OrdinalIgnoreCase);
    }

    // Depth-first over a stack, skipping links: they are neither followed nor returned. Each folder
    // is listed whole before its files are handed out, so no listing stays open.
    private static IEnumerable<FileInfo> Walk(string root, int depth, Func<DirectoryInfo, int, bool>? enter)
    {
        if (!RegularFolder(root))
        {
            yield break;
        }
        Stack<(DirectoryInfo Folder, int Level)> pending = new();
        pending.Push((new DirectoryInfo(Path.GetFullPath(root)), 0));
        int seen = 0;
        while (pending.Count > 0)
        {
            (DirectoryInfo folder, int level) = pending.Pop();
            List<FileSystemInfo> children;
            try
            {
                // The DirectoryInfo comes from an earlier listing of its parent; Refresh re-reads
                // it, so a folder swapped for a link since then is skipped.
                folder.Refresh();
                if (!folder.Exists || IsLink(folder))
                {
                    continue;
                }
                children = folder.EnumerateFileSystemInfos("*", Listing).ToList();
            }
            catch (Exception error) when (Expected(error))
            {
                continue;
            }
            foreach (FileSystemInfo child in children)
            {
                if (IsLink(child))
                {
                    continue;
                }
                if (child is DirectoryInfo sub)
                {
                    // The subfolder gets level + 1 and is only queued while level < depth: with
                    // depth 0 only the root's files come out, with depth 4 folders down to level 4
                    // are listed.
                    if (level < depth && (enter?.Invoke(sub, level + 1) ?? true))
                    {
                        pending.Push((sub, level + 1));
                    }
                    continue;
                }
                if (child is not FileInfo file)
                {
                    continue;
                }
                if (++seen > MaxFilesPerRoot)
                {
                    yield break;
                }
                yield return file;
            }
        }
    }

    /// <summary>
    /// Matches only these four name shapes, with lowercase hex only; \z anchors at the true end, so
    /// a trailing newline does not match.
    /// </summary>
    [GeneratedRegex(
        @"^(?:.*\.(?:evnevan-)?[0-9a-f]{32}\.tmp|\.highest-verified-[0-9a-f]{32}\.tmp|.+\.tmp-[0-9a-f]{32}|sessions\.jsonl\.tmp)\z",
        RegexOptions.CultureInvariant)]
    internal static partial Regex TemporaryName();

    /// <summary>
    /// length stays 0 unless the file was actually deleted; the size is read before Delete, since
    /// it can't be read afterwards.
    /// </summary>
    private static Outcome Delete(FileInfo file, string root, out long length)
    {
        length = 0;
        try
        {
            // Between looking at it and deleting it, Roblox can have replaced it, or swapped a parent
            // folder for a link. Re-check both, and only delete inside the root when both still stand.
            file.Refresh();
            if (!file.Exists)
            {
                return Outcome.Gone;
            }
            // Only the immediate parent is checked for being a link; Inside checks the whole path
            // against the root.
            if (IsLink(file) || !Inside(root, file.FullName) || file.Directory is not { } home || IsLink(home))
            {
                return Outcome.Failed;
            }
            long size = file.Length;
            file.Delete();
            length = size;
            return Outcome.Removed;
        }
        catch (Exception error) when (Expected(error))
        {
            return Outcome.Failed;
        }
    }

    private enum Outcome { Removed, Gone, Failed }

    /// <summary>
    /// Not tied to one item: a run shares one Budget across all its items, so time spent on one
    /// shortens the rest.
    /// </summary>
    private sealed class Budget
    {
        private TimeSpan? lastCheck;
        private bool over;

        public Budget(TimeSpan limit, Func<bool>? robloxRunning, TimeSpan checkEvery)
        {
            this.limit = limit;
            this.robloxRunning = robloxRunning;
            this.checkEvery = checkEvery;
            watch = Stopwatch.StartNew();
        }

        /// <summary>
        /// The time limit is checked on every call; the Roblox check runs on the first call and
        /// then at most once per checkEvery. With 250 ms and calls at 0, 100 and 300 ms, Roblox is
        /// checked at 0 and 300 only.
        /// </summary>
        public bool Over()
        {
            if (over)
            {
                return true;
            }
            TimeSpan elapsed = watch.Elapsed;
            if (elapsed >= limit)
            {
                return over = true;
            }
            if (robloxRunning is not null && !(lastCheck is { } previous && elapsed - previous < checkEvery))
            {
                lastCheck = elapsed;
                // The result is stored in over, so one positive check ends the budget for good.
                return over = robloxRunning();
            }
            return false;
        }

        private readonly TimeSpan limit;
        private readonly Func<bool>? robloxRunning;
        private readonly TimeSpan checkEvery;
        private readonly Stopwatch watch;
    }

    // One row of what cleanup can remove. Each one measures and removes its own files.
    private abstract class Item
    {
        protected Item(string id, string label, string detail)
        {
            Id = id;
            Label = label;
            Detail = detail;
        }

        public string Id { get; }
        public string Label { get; }
        public string Detail { get; }
        /// <summary>
        /// The default is true, so a backups row always appears when a CoreService is set.
        /// </summary>
        public virtual bool Present => true;
        public virtual bool Large => false;
        public abstract FileTally Measure(Budget budget);
        public abstract FileRemoval Remove(Budget budget);
    }

    // Files in fixed folders, walked to a set depth, that a rule picks. `enter` says whether a
    // subfolder is worth walking. `onlyWhenPresent` hides the item when none of its roots exist
    // (an uninstalled Roblox).
    private sealed class FolderItem : Item
    {
        public FolderItem(string id, string label, string detail, IReadOnlyList<string> roots, int depth,
            Func<Func<FileInfo, bool>> rule, Func<DirectoryInfo, int, bool>? enter = null,
            bool onlyWhenPresent = false, Action? removed = null, bool large = false)
            : base(id, label, detail)
        {
            this.roots = roots;
            this.depth = depth;
            this.rule = rule;
            this.enter = enter;
            this.onlyWhenPresent = onlyWhenPresent;
            this.removed = removed;
            this.large = large;
        }

        /// <summary>
        /// With onlyWhenPresent off, for example game pictures and temporary files, the row shows
        /// even when its folders are missing.
        /// </summary>
        public override bool Present => !onlyWhenPresent || roots.Any(RegularFolder);
        public override bool Large => large;

        public override FileTally Measure(Budget budget)
        {
            // The rule is built once per call, so every file in this pass is judged against the
            // same cutoff.
            Func<FileInfo, bool> wanted = rule();
            int files = 0;
            long bytes = 0;
            foreach (string root in roots)
            {
                foreach (FileInfo file in Walk(root, depth, enter))
                {
                    if (budget.Over())
                    {
                        // A count cut short would read as the folder's size: say it wasn't measured.
                        throw new InvalidOperationException(Unmeasured);
                    }
                    if (wanted(file))
                    {
                        files++;
                        // The length comes from the listing, so a file that changes size
                        // afterwards is counted as it was then.
                        bytes += file.Length;
                    }
                }
            }
            return new FileTally(files, bytes);
        }

        /// <summary>
        /// When the budget runs out mid-walk, the partial total is returned, and the files not
        /// reached are not counted as skipped.
        /// </summary>
        public override FileRemoval Remove(Budget budget)
        {
            Func<FileInfo, bool> wanted = rule();
            FileRemoval total = default;
            // `removed` runs on every exit, also an early return or a throw, once anything was
            // removed, so what remembers the removed files never goes stale.
            try
            {
                foreach (string root in roots)
                {
                    foreach (FileInfo file in Walk(root, depth, enter))
                    {
                        if (budget.Over())
                        {
                            return total;
                        }
                        if (!wanted(file))
                        {
                            continue;
                        }
                        total += Delete(file, root, out long length) switch
                        {
                            Outcome.Removed => new FileRemoval(1, length, 0),
                            Outcome.Failed => new FileRemoval(0, 0, 1),
                            _ => default, // It was gone already, and that is what we wanted.
                        };
                    }
                }
                return total;
            }
            finally
            {
                if (total.Removed > 0 && removed is not null)
                {
                    // A failing callback is swallowed, so it can neither replace the returned
                    // total nor hide an exception already on its way out.
                    try { removed(); }
                    catch (Exception) { }
                }
            }
        }

        private readonly IReadOnlyList<string> roots;
        private readonly int depth;
        private readonly Func<Func<FileInfo, bool>> rule;
        private readonly Func<DirectoryInfo, int, bool>? enter;
        private readonly bool onlyWhenPresent;
        private readonly Action? removed;
        private readonly bool large;
    }

    private sealed class BackupsItem(CoreService core) : Item(OldBackupsId, "Old setup backups",
        "Automatic copies of what a setup changed before each one. The newest keep you able to restore; the manual one is yours to manage and is never removed.")
    {
        /// <summary>
        /// The budget is ignored here, so backups are measured even after the scan budget has run
        /// out.
        /// </summary>
        public override FileTally Measure(Budget budget) => core.MeasureOldSnapshots(KeptAutomaticBackups);
        public override FileRemoval Remove(Budget budget) =>
            budget.Over() ? default : core.RemoveOldSnapshots(KeptAutomaticBackups);
    }
}
