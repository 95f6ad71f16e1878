using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evnevan.Core.ManagedPlayer;
using Evnevan.Core.Security;

namespace Evnevan.Core;

/// <summary>
/// The managed Player: <c>Player-&lt;version&gt;</c> installations under the data root, fetched from
/// Roblox's setup CDN package by package (size and MD5 checked), verified by their Authenticode
/// signature before they are selected or started. One job at a time (check, install or repair)
/// runs in the background; its status is kept in <c>Player/job.json</c>.
/// </summary>
public sealed partial class CoreService : IManagedPlayerSelection
{
    /// <summary>Where Roblox says which Player build is current.</summary>
    public const string ClientVersionUrl = "https://clientsettingscdn.roblox.com/v2/client-version/WindowsPlayer";
    /// <summary>Where Roblox serves each build's package manifest and packages.</summary>
    public const string SetupUrl = "https://setup.rbxcdn.com/";
    private const string JobFile = "job.json";
    /// <summary>What each package put where in an installation, to find what a repair must fetch again.</summary>
    private const string PackagesFile = "evnevan-packages.json";
    private const string DownloadsFolder = "Downloads";
    private const string NotVerified = "Select a verified Evnevan-managed Player first. Install or repair it in Settings.";
    private const int MaxAnswerBytes = 256 * 1024;

    /// <summary>Where each package Evnevan installs is unpacked; the others (the launcher among them) are skipped.</summary>
    private static readonly Dictionary<string, string> PackageTargets = new(StringComparer.Ordinal)
    {
        ["RobloxApp.zip"] = "",
        ["redist.zip"] = "",
        ["shaders.zip"] = "shaders/",
        ["ssl.zip"] = "ssl/",
        ["WebView2.zip"] = "",
        ["content-avatar.zip"] = "content/avatar/",
        ["content-configs.zip"] = "content/configs/",
        ["content-fonts.zip"] = "content/fonts/",
        ["content-sky.zip"] = "content/sky/",
        ["content-sounds.zip"] = "content/sounds/",
        ["content-textures2.zip"] = "content/textures/",
        ["content-models.zip"] = "content/models/",
        ["content-platform-fonts.zip"] = "PlatformContent/pc/fonts/",
        ["content-platform-dictionaries.zip"] = "PlatformContent/pc/shared_compression_dictionaries/",
        ["content-terrain.zip"] = "PlatformContent/pc/terrain/",
        ["content-textures3.zip"] = "PlatformContent/pc/textures/",
        ["extracontent-luapackages.zip"] = "ExtraContent/LuaPackages/",
        ["extracontent-translations.zip"] = "ExtraContent/translations/",
        ["extracontent-models.zip"] = "ExtraContent/models/",
        ["extracontent-textures.zip"] = "ExtraContent/textures/",
        ["extracontent-places.zip"] = "ExtraContent/places/",
    };

    /// <summary>The Player reads its content folder and site from this file beside it.</summary>
    private const string AppSettings =
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<Settings>\r\n\t<ContentFolder>content</ContentFolder>\r\n\t<BaseUrl>http://www.roblox.com</BaseUrl>\r\n</Settings>\r\n";

    private readonly IPlayerSignatureVerifier verifier = new AuthenticodeVerifier();
    private readonly object player = new();
    private PlayerJobStatus? job;
    private bool jobRead;
    private CancellationTokenSource? jobStop;
    /// <summary>The installation the running job writes; it is neither verified nor pruned meanwhile.</summary>
    private string? jobTarget;

    /// <summary>
    /// The handler the Player's version check and downloads go through. By default they go to
    /// Roblox's own hosts; a test hands one that sends them elsewhere.
    /// </summary>
    public HttpMessageHandler PlayerDownloads { get; init; } = new SocketsHttpHandler { UseCookies = false };

    /// <summary>Whether the selection is a managed Player whose executable passed verification.</summary>
    public bool HasVerifiedManagedSelection() => IsVerifiedManagedInstallationId(CurrentInstallationId());

    /// <summary>Whether <paramref name="installationId"/> names a verified managed Player no job is writing.</summary>
    public bool IsVerifiedManagedInstallationId(string? installationId)
    {
        if (!IsInstalled(installationId!)) return false;
        try
        {
            verifier.VerifyRobloxPlayer(InstallationOf(installationId).Executable);
            return true;
        }
        catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException
            or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>The full path of the verified, selected managed <c>RobloxPlayerBeta.exe</c>.</summary>
    public Task<string> PrepareProtocolLaunchAsync(CancellationToken cancellationToken) => Task.Run(() =>
    {
        var selected = CurrentInstallationId();
        if (!IsVerifiedManagedInstallationId(selected)) throw new InvalidOperationException(NotVerified);
        return InstallationOf(selected).Executable;
    }, cancellationToken);

    /// <summary>
    /// Removes managed Players other than the selected one, the just-launched one, the current
    /// build and the one a job is writing.
    /// </summary>
    public void PruneManagedPlayers(string? installationId) => WithSelection(selected =>
    {
        var kept = new HashSet<string?>(StringComparer.Ordinal) { selected, installationId, JobStatus()?.AvailableVersion is { } latest ? "Player-" + latest : null };
        lock (player) kept.Add(jobTarget);
        foreach (var stale in FindInstallations().Where(found => found.Managed && !kept.Contains(found.Id)))
        {
            Directory.Delete(stale.Folder, recursive: true);
        }
    });

    string IManagedPlayerSelection.CurrentInstallationId() => CurrentInstallationId() ?? "";

    /// <summary>Selects a new installation only while the selection is still what it was when its job began.</summary>
    public bool TrySelectPromoted(string expectedId, string installedId)
    {
        lock (gate)
        {
            if ((CurrentInstallationId() ?? "") != expectedId) return false;
            Select(installedId);
            return true;
        }
    }

    /// <summary>Selects an installation if it is still there when the selection is taken.</summary>
    public bool TrySelect(string installationId, Func<bool> stillInstalled)
    {
        lock (gate)
        {
            if (!stillInstalled()) return false;
            Select(installationId);
            return true;
        }
    }

    /// <summary>Runs <paramref name="work"/> with the selection, which does not change meanwhile.</summary>
    public void WithSelection(Action<string> work)
    {
        lock (gate)
        {
            work(CurrentInstallationId() ?? "");
        }
    }

    /// <summary>Whether an id names a managed Player that is there and no job is writing.</summary>
    public bool IsInstalled(string installationId)
    {
        lock (player)
        {
            if (installationId == jobTarget) return false;
        }
        return FindInstallations().Any(found => found.Managed && found.Id == installationId);
    }

    private void Select(string installationId)
    {
        var next = State().DeepClone().AsObject();
        next["preferences"]!["installationId"] = installationId;
        WriteAtomically(Path.Combine(dataRoot, StateFile), JsonSerializer.SerializeToUtf8Bytes(next, Indented));
        state = next;
    }

    private Task<object?> PlayerAsync(string method, JsonElement args) => Answer(() => method switch
    {
        "player_status" => PlayerStatus(),
        "player_start_check" => StartJob(null),
        "player_start_install" => StartJob(""),
        "player_repair" => StartJob(Repaired(args)),
        "player_cancel" => CancelJob(args),
        _ => SelectPlayer(Text(args, "installationId")),
    });

    private JsonNode PlayerStatus()
    {
        var latest = JobStatus();
        var installed = FindInstallations().Where(found => found.Managed).Select(found => found.Id).ToList();
        var available = latest?.AvailableVersion;
        return JsonSerializer.SerializeToNode(new ManagedPlayerInfo(installed, CurrentInstallationId(),
            available is not null && !installed.Contains("Player-" + available), available, latest), JsonSerializerOptions.Web)!;
    }

    /// <summary>The managed Player a repair re-checks: the one named, or the selection.</summary>
    private string Repaired(JsonElement args)
    {
        var id = args.ValueKind == JsonValueKind.Object && args.TryGetProperty("installationId", out _)
            ? Text(args, "installationId") : CurrentInstallationId();
        if (!InstallationOf(id).Managed) throw new ArgumentException("Only an Evnevan-managed Player can be repaired.");
        return id!;
    }

    private JsonNode SelectPlayer(string installationId)
    {
        if (!IsVerifiedManagedInstallationId(installationId) || !TrySelect(installationId, () => IsInstalled(installationId)))
            throw new InvalidOperationException("That Player could not be verified. Repair it, or choose another Player.");
        return PlayerStatus();
    }

    private JsonNode CancelJob(JsonElement args)
    {
        lock (player)
        {
            var wanted = args.ValueKind == JsonValueKind.Object && args.TryGetProperty("operationId", out _)
                ? Text(args, "operationId") : job?.OperationId;
            if (jobStop is not null && wanted == job?.OperationId) jobStop.Cancel();
        }
        return PlayerStatus();
    }

    /// <summary>The last job's status; one a closed program left running reads as failed.</summary>
    private PlayerJobStatus? JobStatus()
    {
        lock (player)
        {
            if (jobRead) return job;
            jobRead = true;
            try
            {
                job = JsonSerializer.Deserialize<PlayerJobStatus>(
                    File.ReadAllBytes(Path.Combine(dataRoot, PlayerFolder, JobFile)), JsonSerializerOptions.Web);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
            {
                job = null;
            }
            if (job is not null && !Ended(job.Phase)) job = job with { Phase = "failed", Error = "The Player job was interrupted." };
            return job;
        }
    }

    private static bool Ended(string phase) => phase is "complete" or "failed" or "cancelled";

    /// <summary>Changes the running job's status; a new phase is saved, progress only kept.</summary>
    private void Report(Func<PlayerJobStatus, PlayerJobStatus> change)
    {
        lock (player)
        {
            var before = job!.Phase;
            job = change(job);
            if (job.Phase != before)
                WriteAtomically(Path.Combine(dataRoot, PlayerFolder, JobFile), JsonSerializer.SerializeToUtf8Bytes(job, JsonSerializerOptions.Web));
        }
    }

    /// <summary>
    /// Starts a job: a version check (<paramref name="repair"/> null), an install of the current
    /// build (empty) or a repair of the managed Player it names.
    /// </summary>
    private JsonNode StartJob(string? repair)
    {
        var previous = JobStatus();
        lock (player)
        {
            if (jobStop is not null) throw new InvalidOperationException("A Player job is already running.");
            jobStop = new CancellationTokenSource();
            job = new PlayerJobStatus(Guid.NewGuid().ToString("N"), "starting", 0, null, previous?.AvailableVersion, null, null);
            Report(status => status with { Phase = repair is null ? "checking" : "preparing" });
            var stop = jobStop.Token;
            _ = Task.Run(() => RunJobAsync(repair, stop));
        }
        return PlayerStatus();
    }

    private async Task RunJobAsync(string? repair, CancellationToken stop)
    {
        var expected = CurrentInstallationId() ?? "";
        string? created = null;
        Func<PlayerJobStatus, PlayerJobStatus> ending = status => status with { Phase = "complete" };
        try
        {
            using var http = new HttpClient(PlayerDownloads, disposeHandler: false);
            var version = repair is { Length: > 0 } ? repair["Player-".Length..] : await LatestVersionAsync(http, stop);
            if (repair is not null)
            {
                var id = "Player-" + version;
                var folder = Path.Combine(dataRoot, PlayerFolder, id);
                lock (player) jobTarget = id;
                if (!Directory.Exists(folder)) created = folder;
                await FetchAsync(version, folder, http, stop);
                created = null;
                Report(status => status with { Phase = "verifying" });
                verifier.VerifyRobloxPlayer(Path.Combine(folder, PlayerExecutable));
                lock (player) jobTarget = null;
                // A new build takes the place of what was selected, unless another was chosen meanwhile.
                if (repair.Length == 0) TrySelectPromoted(expected, id);
                ending = status => status with { Phase = "complete", InstalledId = id };
            }
        }
        catch (Exception error)
        {
            // A new installation left half-written is removed; one that only failed verification stays for a repair.
            if (created is not null) Remove(created);
            ending = status => error is OperationCanceledException && stop.IsCancellationRequested
                ? status with { Phase = "cancelled" }
                : status with { Phase = "failed", Error = error.Message };
        }
        Remove(Path.Combine(dataRoot, PlayerFolder, DownloadsFolder));
        lock (player)
        {
            Report(ending);
            jobTarget = null;
            jobStop!.Dispose();
            jobStop = null;
        }
    }

    private static void Remove(string folder)
    {
        try
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The current build's upload name (<c>version-&lt;hex&gt;</c>), which also names its installation.</summary>
    private async Task<string> LatestVersionAsync(HttpClient http, CancellationToken stop)
    {
        var answer = JsonNode.Parse(await ReadTextAsync(http, ClientVersionUrl, stop));
        var version = (string?)answer?["clientVersionUpload"];
        if (version is null || !version.StartsWith("version-", StringComparison.Ordinal) || !IsSafeName("Player-" + version))
            throw new InvalidDataException("Roblox named a Player build Evnevan cannot install.");
        Report(status => status with { AvailableVersion = version });
        return version;
    }

    private static async Task<string> ReadTextAsync(HttpClient http, string url, CancellationToken stop)
    {
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, stop);
        response.EnsureSuccessStatusCode();
        var bytes = new byte[MaxAnswerBytes + 1];
        await using var body = await response.Content.ReadAsStreamAsync(stop);
        var read = await body.ReadAtLeastAsync(bytes, bytes.Length, throwOnEndOfStream: false, stop);
        if (read > MaxAnswerBytes) throw new InvalidDataException("Roblox's answer is too large.");
        return Encoding.UTF8.GetString(bytes, 0, read);
    }

    /// <summary>
    /// The build's package manifest: <c>v0</c>, then a package's name, MD5, packed and unpacked size,
    /// one a line. Only the packages Evnevan knows where to unpack are kept.
    /// </summary>
    private static async Task<List<PackageRecord>> ManifestAsync(HttpClient http, string version, CancellationToken stop)
    {
        var lines = (await ReadTextAsync(http, SetupUrl + version + "-rbxPkgManifest.txt", stop))
            .Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
        if (lines.Count == 0 || lines[0] != "v0" || lines.Count % 4 != 1)
            throw new InvalidDataException("Roblox's package manifest could not be read.");
        var packages = new List<PackageRecord>();
        for (var at = 1; at < lines.Count; at += 4)
        {
            if (!PackageTargets.TryGetValue(lines[at], out var target)) continue;
            if (lines[at + 1].Length != 32 || !lines[at + 1].All(char.IsAsciiHexDigit)
                || !long.TryParse(lines[at + 2], NumberStyles.None, CultureInfo.InvariantCulture, out var packed)
                || !long.TryParse(lines[at + 3], NumberStyles.None, CultureInfo.InvariantCulture, out var unpacked))
                throw new InvalidDataException("Roblox's package manifest could not be read.");
            packages.Add(new PackageRecord(lines[at], packed, unpacked, lines[at + 1].ToLowerInvariant(), target));
        }
        if (!packages.Any(package => package.Name == "RobloxApp.zip"))
            throw new InvalidDataException("Roblox's package manifest has no Player.");
        return packages;
    }

    /// <summary>
    /// Fetches and unpacks each package whose files are missing or differ from what it put there
    /// (every package, for a new installation), then records what each put where.
    /// </summary>
    private async Task FetchAsync(string version, string folder, HttpClient http, CancellationToken stop)
    {
        var packages = await ManifestAsync(http, version, stop);
        var recordPath = Path.Combine(folder, PackagesFile);
        var record = File.Exists(recordPath)
            ? JsonNode.Parse(File.ReadAllBytes(recordPath)) as JsonObject ?? new JsonObject() : new JsonObject();
        var wanted = packages.Where(package => !Intact(folder, package, record[package.Name])).ToList();
        Report(status => status with { Phase = "downloading", ReceivedBytes = 0, TotalBytes = wanted.Sum(package => package.CompressedBytes) });
        var downloads = Path.Combine(dataRoot, PlayerFolder, DownloadsFolder);
        Directory.CreateDirectory(downloads);
        foreach (var package in wanted)
        {
            var packed = Path.Combine(downloads, package.Name);
            await DownloadAsync(http, SetupUrl + version + "-" + package.Name, package, packed, stop);
            Report(status => status with { Phase = "extracting" });
            record[package.Name] = Unpack(packed, folder, package);
            File.Delete(packed);
            WriteAtomically(recordPath, JsonSerializer.SerializeToUtf8Bytes(record, Indented));
            Report(status => status with { Phase = "downloading" });
        }
        var settings = Path.Combine(folder, "AppSettings.xml");
        if (!File.Exists(settings)) WriteAtomically(settings, Encoding.UTF8.GetBytes(AppSettings));
    }

    /// <summary>Whether a package's recorded files are all there as it unpacked them.</summary>
    private static bool Intact(string folder, PackageRecord package, JsonNode? recorded) =>
        (string?)recorded?["md5"] == package.Md5Hex && recorded?["files"] is JsonObject files
        && files.All(file => File.Exists(Inside(folder, file.Key)) && FileMd5(Inside(folder, file.Key)) == (string?)file.Value);

    private static string FileMd5(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(MD5.HashData(stream));
    }

    /// <summary>Downloads a package into <paramref name="path"/>, refusing more bytes than announced, fewer, or another MD5.</summary>
    private async Task DownloadAsync(HttpClient http, string url, PackageRecord package, string path, CancellationToken stop)
    {
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, stop);
        response.EnsureSuccessStatusCode();
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        await using (var body = await response.Content.ReadAsStreamAsync(stop))
        await using (var file = new FileStream(path, FileMode.Create, FileAccess.Write))
        {
            var buffer = new byte[81920];
            long received = 0;
            for (int read; (read = await body.ReadAsync(buffer, stop)) > 0;)
            {
                received += read;
                if (received > package.CompressedBytes)
                    throw new InvalidDataException($"Roblox's {package.Name} is larger than announced.");
                md5.AppendData(buffer, 0, read);
                await file.WriteAsync(buffer.AsMemory(0, read), stop);
                Report(status => status with { ReceivedBytes = status.ReceivedBytes + read });
            }
            if (received != package.CompressedBytes)
                throw new InvalidDataException($"Roblox's {package.Name} is smaller than announced.");
        }
        if (Convert.ToHexStringLower(md5.GetHashAndReset()) != package.Md5Hex)
            throw new InvalidDataException($"Roblox's {package.Name} does not match its MD5.");
    }

    /// <summary>Unpacks a package under its target folder and answers what it put where, with each file's MD5.</summary>
    private static JsonObject Unpack(string packed, string folder, PackageRecord package)
    {
        using var zip = ZipFile.OpenRead(packed);
        var entries = zip.Entries.Where(entry => !entry.FullName.EndsWith('/') && !entry.FullName.EndsWith('\\')).ToList();
        if (entries.Sum(entry => entry.Length) > package.ExpandedBytes)
            throw new InvalidDataException($"Roblox's {package.Name} unpacks larger than announced.");
        var files = new JsonObject();
        foreach (var entry in entries)
        {
            var path = package.TargetDirectory + entry.FullName.Replace('\\', '/');
            var target = Inside(folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite: true);
            files[path] = FileMd5(target);
        }
        return new JsonObject { ["md5"] = package.Md5Hex, ["files"] = files };
    }
}
