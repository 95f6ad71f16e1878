using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evnevan.Core.Cleanup;

namespace Evnevan.Core;

/// <summary>
/// Changes to an installation: a profile's mods and flags, the reset to stock and the restore of a
/// setup backup. Each is previewed first; the apply refuses unless a fresh preview still has the same
/// fingerprint, and takes an automatic backup of the files it changes before it writes.
/// </summary>
public sealed partial class CoreService
{
    /// <summary>Where Roblox reads the fast flags a profile sets.</summary>
    public const string FlagsFile = "ClientSettings/ClientAppSettings.json";
    /// <summary>The setup backups under the data root, one folder each.</summary>
    public const string SnapshotsFolder = "Snapshots";
    /// <summary>What each file Evnevan changed held before its first change, per installation.</summary>
    public const string StockFolder = "Stock";
    public const string ManualSnapshotId = "manual";
    public const string StalePreview = "The installation changed since the preview. Preview again before applying.";
    private const string SnapshotFile = "snapshot.json";
    private const string StockFile = "stock.json";
    private const string Automatic = "automatic";

    private readonly object setup = new();

    /// <summary>A file a step writes (<see cref="Bytes"/>) or removes (null), relative to the installation.</summary>
    private sealed record Change(string Path, byte[]? Bytes);

    private sealed record Plan(Installation Installation, IReadOnlyList<Change> Changes, string Fingerprint);

    private sealed record Snapshot(string Id, string Kind, string Reason, string InstallationId, string CreatedAt,
        IReadOnlyList<(string Path, bool Existed)> Files, string Folder);

    private JsonNode PreviewProfile(JsonElement args) { lock (setup) return Preview(ProfilePlan(args)); }
    private JsonNode ApplyProfile(JsonElement args) { lock (setup) return Apply("profile", ProfilePlan(args), args); }
    private JsonNode PreviewReset(JsonElement args) { lock (setup) return Preview(ResetPlan(args)); }
    private JsonNode PreviewRestore(JsonElement args) { lock (setup) return Preview(RestorePlan(args)); }
    private JsonNode RestoreSnapshot(JsonElement args) { lock (setup) return Apply("restore", RestorePlan(args), args); }

    private JsonNode ApplyReset(JsonElement args)
    {
        lock (setup)
        {
            var plan = ResetPlan(args);
            var answer = Apply("reset", plan, args);
            // Everything is as Roblox shipped it again; nothing is left to reset.
            if (Directory.Exists(StockFolderOf(plan.Installation)))
                Directory.Delete(StockFolderOf(plan.Installation), recursive: true);
            return answer;
        }
    }

    /// <summary>Stock for every file Evnevan changed, then the profile's flags and mods over it.</summary>
    private Plan ProfilePlan(JsonElement args)
    {
        var installation = InstallationOf(Text(args, "installationId"));
        var profileId = Text(args, "profileId");
        var profile = (LoadStateSnapshot()["profiles"] as JsonArray ?? [])
            .FirstOrDefault(node => (string?)node?["id"] == profileId)
            ?? throw new ArgumentException("That profile no longer exists.");
        var wanted = StockContent(installation);
        if (profile["flags"] is JsonObject { Count: > 0 } flags)
        {
            wanted[FlagsFile] = JsonSerializer.SerializeToUtf8Bytes(flags, Indented);
        }
        if (profile["mods"] is JsonObject mods)
        {
            foreach (var (kind, choice) in mods)
            {
                if ((string?)choice is not { Length: > 0 } chosen) continue;
                foreach (var (path, bytes) in ModFiles(installation.Folder, kind, chosen))
                {
                    wanted[path] = bytes;
                }
            }
        }
        return PlanOf("profile:" + profileId, installation, wanted);
    }

    private Plan ResetPlan(JsonElement args)
    {
        var installation = InstallationOf(Text(args, "installationId"));
        return PlanOf("reset", installation, StockContent(installation));
    }

    private Plan RestorePlan(JsonElement args)
    {
        var snapshot = SnapshotOf(Text(args, "snapshotId"));
        var wanted = snapshot.Files.ToDictionary(file => file.Path,
            file => file.Existed ? File.ReadAllBytes(Inside(Path.Combine(snapshot.Folder, "files"), file.Path)) : null,
            StringComparer.Ordinal);
        return PlanOf("restore:" + snapshot.Id, InstallationOf(snapshot.InstallationId), wanted);
    }

    /// <summary>
    /// The files whose content would change, and a fingerprint of what they hold now and would hold
    /// after: a file changed in between, or another profile, gives another fingerprint.
    /// </summary>
    private static Plan PlanOf(string step, Installation installation, Dictionary<string, byte[]?> wanted)
    {
        var changes = new List<Change>();
        var fingerprint = new StringBuilder(step).Append('\n').Append(installation.Id).Append('\n');
        foreach (var (path, bytes) in wanted.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            var target = Inside(installation.Folder, path);
            var now = File.Exists(target) ? File.ReadAllBytes(target) : null;
            if (now is null ? bytes is null : bytes is not null && now.AsSpan().SequenceEqual(bytes)) continue;
            changes.Add(new Change(path, bytes));
            fingerprint.Append(path).Append(' ').Append(Hash(now)).Append(' ').Append(Hash(bytes)).Append('\n');
        }
        return new Plan(installation, changes, Hash(Encoding.UTF8.GetBytes(fingerprint.ToString())));
    }

    private static string Hash(byte[]? bytes) => bytes is null ? "-" : Convert.ToHexStringLower(SHA256.HashData(bytes));

    private static JsonNode Preview(Plan plan) => new JsonObject
    {
        ["installationId"] = plan.Installation.Id,
        ["files"] = new JsonArray(plan.Changes.Select(change => (JsonNode)new JsonObject
        {
            ["path"] = change.Path,
            ["action"] = change.Bytes is null ? "remove" : "write",
        }).ToArray()),
        ["canApply"] = plan.Changes.Count > 0,
        ["fingerprint"] = plan.Fingerprint,
    };

    /// <summary>Backs up the files the plan changes, keeps their stock copies, then writes them.</summary>
    private JsonNode Apply(string reason, Plan plan, JsonElement args)
    {
        if (Text(args, "previewFingerprint") != plan.Fingerprint)
        {
            throw new InvalidOperationException(StalePreview);
        }
        if (plan.Changes.Count == 0) return new JsonObject { ["files"] = 0, ["snapshotId"] = null };
        var paths = plan.Changes.Select(change => change.Path).ToList();
        var snapshotId = "auto-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture)
            + "-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(3));
        TakeSnapshot(snapshotId, Automatic, reason, plan.Installation, paths);
        KeepStock(plan.Installation, paths);
        foreach (var change in plan.Changes)
        {
            var target = Inside(plan.Installation.Folder, change.Path);
            if (change.Bytes is null) File.Delete(target);
            else WriteAtomically(target, change.Bytes);
        }
        return new JsonObject { ["files"] = plan.Changes.Count, ["snapshotId"] = snapshotId };
    }

    /// <summary>The full path of a relative path inside a folder; a path that would leave it is refused.</summary>
    private static string Inside(string folder, string path)
    {
        var full = Path.GetFullPath(Path.Combine(folder, path));
        if (Path.IsPathRooted(path) || !full.StartsWith(Path.GetFullPath(folder) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new InvalidDataException("A setup file lies outside its installation.");
        }
        return full;
    }

    // ---- What Evnevan changed (the stock copies) ----

    /// <summary>
    /// Kept per installation folder: a new Roblox version is a new folder, with none of the changes
    /// made to the last one.
    /// </summary>
    private string StockFolderOf(Installation installation) =>
        Path.Combine(dataRoot, StockFolder, Path.GetFileName(installation.Folder));

    /// <summary>Each file Evnevan changed in an installation, and whether it existed before.</summary>
    private Dictionary<string, bool> StockRecord(Installation installation)
    {
        var path = Path.Combine(StockFolderOf(installation), StockFile);
        if (!File.Exists(path)) return new(StringComparer.Ordinal);
        return JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllBytes(path))
            ?? new(StringComparer.Ordinal);
    }

    /// <summary>What each changed file held before Evnevan first changed it; null where it did not exist.</summary>
    private Dictionary<string, byte[]?> StockContent(Installation installation) =>
        StockRecord(installation).ToDictionary(pair => pair.Key,
            pair => pair.Value ? File.ReadAllBytes(Inside(Path.Combine(StockFolderOf(installation), "files"), pair.Key)) : null,
            StringComparer.Ordinal);

    /// <summary>The files Evnevan wrote into an installation, which a reset puts back.</summary>
    public IReadOnlySet<string> ModifiedFiles(string installationId) =>
        FindInstallations().FirstOrDefault(found => found.Id == installationId) is { } installation
            ? StockRecord(installation).Keys.ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>();

    private void KeepStock(Installation installation, IEnumerable<string> paths)
    {
        var record = StockRecord(installation);
        var folder = StockFolderOf(installation);
        foreach (var path in paths.Where(path => !record.ContainsKey(path)))
        {
            var source = Inside(installation.Folder, path);
            record[path] = File.Exists(source);
            if (record[path]) CopyInto(source, Inside(Path.Combine(folder, "files"), path));
        }
        WriteAtomically(Path.Combine(folder, StockFile), JsonSerializer.SerializeToUtf8Bytes(record));
    }

    private static void CopyInto(string source, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(source, target, overwrite: true);
    }

    // ---- Setup backups ----

    /// <summary>The manual backup of every file Evnevan changed in an installation; it replaces the last one.</summary>
    private JsonNode CreateSnapshot(JsonElement args)
    {
        lock (setup)
        {
            var installation = InstallationOf(args.ValueKind == JsonValueKind.Object && args.TryGetProperty("installationId", out _)
                ? Text(args, "installationId") : CurrentInstallationId());
            TakeSnapshot(ManualSnapshotId, "manual", "manual", installation, StockRecord(installation).Keys);
            return SnapshotList();
        }
    }

    private JsonNode DeleteSnapshot(JsonElement args)
    {
        lock (setup)
        {
            Directory.Delete(SnapshotOf(Text(args, "snapshotId")).Folder, recursive: true);
            return SnapshotList();
        }
    }

    private void TakeSnapshot(string id, string kind, string reason, Installation installation, IEnumerable<string> paths)
    {
        var folder = Path.Combine(dataRoot, SnapshotsFolder, id);
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        var files = new JsonArray();
        foreach (var path in paths)
        {
            var source = Inside(installation.Folder, path);
            var existed = File.Exists(source);
            if (existed) CopyInto(source, Inside(Path.Combine(folder, "files"), path));
            files.Add(new JsonObject { ["path"] = path, ["existed"] = existed });
        }
        var about = new JsonObject
        {
            ["id"] = id,
            ["kind"] = kind,
            ["reason"] = reason,
            ["installationId"] = installation.Id,
            ["createdAt"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            ["files"] = files,
        };
        // Written last: a folder without it is a backup that never finished, and is not listed.
        WriteAtomically(Path.Combine(folder, SnapshotFile), JsonSerializer.SerializeToUtf8Bytes(about, Indented));
    }

    private IEnumerable<Snapshot> Snapshots()
    {
        var root = new DirectoryInfo(Path.Combine(dataRoot, SnapshotsFolder));
        if (!root.Exists) yield break;
        foreach (var folder in root.EnumerateDirectories().OrderByDescending(folder => folder.Name, StringComparer.Ordinal))
        {
            Snapshot? snapshot;
            try
            {
                var about = JsonNode.Parse(File.ReadAllBytes(Path.Combine(folder.FullName, SnapshotFile)))!;
                snapshot = new Snapshot((string)about["id"]!, (string)about["kind"]!, (string)about["reason"]!,
                    (string)about["installationId"]!, (string)about["createdAt"]!,
                    about["files"]!.AsArray().Select(file => ((string)file!["path"]!, (bool)file["existed"]!)).ToList(),
                    folder.FullName);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException
                or InvalidOperationException or NullReferenceException)
            {
                snapshot = null;
            }
            if (snapshot is not null && snapshot.Id == folder.Name) yield return snapshot;
        }
    }

    private Snapshot SnapshotOf(string id) =>
        Snapshots().FirstOrDefault(snapshot => snapshot.Id == id)
        ?? throw new ArgumentException("That setup backup no longer exists.");

    private JsonArray SnapshotList() => new(Snapshots().Select(snapshot => (JsonNode)new JsonObject
    {
        ["id"] = snapshot.Id,
        ["kind"] = snapshot.Kind,
        ["reason"] = snapshot.Reason,
        ["installationId"] = snapshot.InstallationId,
        ["createdAt"] = snapshot.CreatedAt,
        ["files"] = snapshot.Files.Count,
    }).ToArray());

    /// <summary>Automatic backups past the newest <paramref name="keep"/>; the manual one is never among them.</summary>
    private List<Snapshot> OldSnapshots(int keep) =>
        Snapshots().Where(snapshot => snapshot.Kind == Automatic).Skip(keep).ToList();

    public FileTally MeasureOldSnapshots(int keep)
    {
        lock (setup)
        {
            var files = OldSnapshots(keep)
                .SelectMany(snapshot => new DirectoryInfo(snapshot.Folder).EnumerateFiles("*", SearchOption.AllDirectories))
                .ToList();
            return new FileTally(files.Count, files.Sum(file => file.Length));
        }
    }

    public FileRemoval RemoveOldSnapshots(int keep)
    {
        lock (setup)
        {
            FileRemoval total = default;
            foreach (var snapshot in OldSnapshots(keep))
            {
                foreach (var file in new DirectoryInfo(snapshot.Folder).EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    var length = file.Length;
                    try
                    {
                        file.Delete();
                        total += new FileRemoval(1, length, 0);
                    }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                    {
                        total += new FileRemoval(0, 0, 1);
                    }
                }
                try { Directory.Delete(snapshot.Folder, recursive: true); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            }
            return total;
        }
    }
}
