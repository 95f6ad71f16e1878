using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evnevan.Core;
using Evnevan.Stubs;

namespace Evnevan.Tests.Player;

/// <summary>
/// The managed Player through CoreService against the Player download stand-in. The stand-in's
/// executable is not signed by Roblox, so every install ends refused at verification, here as on Windows.
/// </summary>
public sealed class ManagedPlayerTests : IAsyncLifetime
{
    private const string Build = "version-1f2e3d4c5b6a7980";
    /// <summary>
    /// Installations are named "Player-" plus the build version.
    /// </summary>
    private const string Id = "Player-" + Build;
    private readonly string data = Directory.CreateTempSubdirectory("evnevan-player-").FullName;
    private StandIns standIns = null!;
    /// <summary>
    /// Filled by Tap from the download path and read by tests; Tap adds under a lock.
    /// </summary>
    private readonly List<string> fetched = [];

    public async Task InitializeAsync() => standIns = await StandIns.StartAsync();

    public async Task DisposeAsync()
    {
        await standIns.DisposeAsync();
        Directory.Delete(data, recursive: true);
    }

    /// <summary>
    /// Installed("") is the install folder itself, used to check that it was removed.
    /// </summary>
    private string Installed(string path) => Path.Combine(data, CoreService.PlayerFolder, Id, path);

    /// <summary>A CoreService whose Player downloads reach the stand-in, each package answer passed through <paramref name="alter"/>.</summary>
    private CoreService Core(Func<HttpRequestMessage, HttpResponseMessage, CancellationToken, Task<HttpResponseMessage>>? alter = null) =>
        new(data, null) { PlayerDownloads = new Tap(standIns.Handler(), fetched, alter) };

    private static async Task<JsonNode> Run(CoreService core, string method, string json = "{}") =>
        (JsonNode)(await core.ExecuteAsync(method, JsonDocument.Parse(json).RootElement))!;

    /// <summary>
    /// Polls at most 300 times at 100 ms, about thirty seconds, and returns the job once it is
    /// complete, failed or cancelled.
    /// </summary>
    private static async Task<JsonNode> Ended(CoreService core)
    {
        for (var tries = 0; tries < 300; tries++)
        {
            var job = (await Run(core, "player_status"))["job"]!;
            if ((string?)job["phase"] is "complete" or "failed" or "cancelled") return job;
            await Task.Delay(100);
        }
        throw new TimeoutException("The Player job did not end.");
    }

    [Fact]
    public async Task CheckFindsTheCurrentBuild()
    {
        var core = Core();
        await Run(core, "player_start_check");
        Assert.Equal("complete", (string?)(await Ended(core))["phase"]);

        // A fresh CoreService over the same data reports the check's result, so the check was
        // stored on disk.
        var status = await Run(new CoreService(data, null), "player_status");
        Assert.Equal(Build, (string?)status["availableVersion"]);
        Assert.True((bool)status["updateAvailable"]!);
    }

    [Fact]
    public async Task InstallFetchesChecksAndUnpacksThenVerificationRefusesTheLaunch()
    {
        var core = Core();
        await Run(core, "player_start_install");
        var job = await Ended(core);

        // The install itself succeeds and only the final verification fails, so the unpacked files
        // below are all present.
        Assert.Equal("failed", (string?)job["phase"]);
        Assert.Equal("A trusted Roblox Player executable is required.", (string?)job["error"]);
        Assert.Equal(File.ReadAllBytes(StandIns.DataFile("roblox-player/RobloxApp/RobloxPlayerBeta.exe")),
            File.ReadAllBytes(Installed("RobloxPlayerBeta.exe")));
        Assert.True(File.Exists(Installed("content/fonts/families/SourceSansPro.json")));
        Assert.True(File.Exists(Installed("content/sounds/ouch.ogg")));
        Assert.True(File.Exists(Installed("AppSettings.xml")));
        // The launcher is not installed, and the download folder is gone once the job ends.
        Assert.False(File.Exists(Installed("RobloxPlayerLauncher.exe")));
        Assert.False(Directory.Exists(Path.Combine(data, CoreService.PlayerFolder, "Downloads")));

        var status = await Run(core, "player_status");
        Assert.Equal([Id], status["installedIds"]!.AsArray().Select(id => (string?)id));
        // An install that failed verification is never selected, and selecting or launching it
        // throws InvalidOperationException.
        Assert.Null((string?)status["selectedId"]);
        Assert.False(core.IsVerifiedManagedInstallationId(Id));
        await Assert.ThrowsAsync<InvalidOperationException>(() => core.CheckBeforeDesktopLaunchAsync(Id, default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => core.ExecuteAsync("player_select",
            JsonDocument.Parse($$"""{"installationId":"{{Id}}"}""").RootElement));
        Assert.Null(core.CurrentInstallationId());
        await Assert.ThrowsAsync<InvalidOperationException>(() => core.PrepareProtocolLaunchAsync(default));
    }

    [Fact]
    public async Task CancelStopsTheDownloadAndRemovesTheHalfInstall()
    {
        var downloading = new TaskCompletionSource();
        // The first package answer signals, then waits on the request's token, so the download
        // stays open until the job is cancelled.
        var core = Core(async (request, answer, stop) =>
        {
            downloading.TrySetResult();
            await Task.Delay(Timeout.Infinite, stop);
            return answer;
        });
        await Run(core, "player_start_install");
        await downloading.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // A second job is refused while one is running.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Run(core, "player_start_check"));
        await Run(core, "player_cancel");

        Assert.Equal("cancelled", (string?)(await Ended(core))["phase"]);
        // A cancelled install leaves no install folder behind.
        Assert.False(Directory.Exists(Installed("")));
    }

    [Fact]
    public async Task RepairFetchesOnlyThePackageWhoseFileChanged()
    {
        var core = Core();
        await Run(core, "player_start_install");
        await Ended(core);
        File.WriteAllText(Installed("content/sounds/ouch.ogg"), "changed");
        // Clearing the list counts only the downloads the repair makes.
        fetched.Clear();

        await Run(core, "player_repair", $$"""{"installationId":"{{Id}}"}""");
        // Repair also ends failed at verification, but only after it restores the changed file.
        Assert.Equal("failed", (string?)(await Ended(core))["phase"]);

        Assert.Equal(File.ReadAllBytes(StandIns.DataFile("roblox-player/content-sounds/ouch.ogg")),
            File.ReadAllBytes(Installed("content/sounds/ouch.ogg")));
        // Package names are the build, a dash and the package, so only content-sounds was fetched
        // again.
        Assert.Equal([Build + "-content-sounds.zip"], fetched);
    }

    [Fact]
    public async Task PruneKeepsTheSelectedTheLaunchedAndTheCurrentBuild()
    {
        // Four install folders, each with an executable holding its own name.
        foreach (var name in new[] { "Player-a", "Player-b", "Player-c", Id })
        {
            Directory.CreateDirectory(Path.Combine(data, CoreService.PlayerFolder, name));
            File.WriteAllText(Path.Combine(data, CoreService.PlayerFolder, name, CoreService.PlayerExecutable), name);
        }
        var core = Core();
        // save_state makes Player-a the selected installation, and the check records Id as the
        // current build.
        await Run(core, "save_state", """{"state":{"preferences":{"installationId":"Player-a"}}}""");
        await Run(core, "player_start_check");
        await Ended(core);

        // Player-b is passed as the launched one; Player-c is none of selected, launched or
        // current, so it is removed.
        core.PruneManagedPlayers("Player-b");

        Assert.Equal(["Player-a", "Player-b", Id],
            (await Run(core, "player_status"))["installedIds"]!.AsArray().Select(id => (string?)id));
    }

    /// <summary>
    /// With extra 0 the length stays and the last byte is flipped, so the MD5 check fails; with
    /// extra 1 one zero byte is appended, so the size check fails first.
    /// </summary>
    [Theory]
    [InlineData(0, "does not match its MD5")]
    [InlineData(1, "larger than announced")]
    public async Task AFaultyPackageFailsTheInstall(int extra, string error)
    {
        var core = Core(async (request, answer, stop) =>
        {
            var bytes = await answer.Content.ReadAsByteArrayAsync(stop);
            var faulty = bytes.Concat(new byte[extra]).ToArray();
            if (extra == 0) faulty[^1] ^= 0xFF;
            answer.Content = new ByteArrayContent(faulty);
            return answer;
        });
        await Run(core, "player_start_install");
        var job = await Ended(core);

        Assert.Equal("failed", (string?)job["phase"]);
        Assert.Contains(error, (string?)job["error"]);
        // Either fault removes the half-written install folder.
        Assert.False(Directory.Exists(Installed("")));
    }

    /// <summary>Notes each package fetched, and lets a test change its answer.</summary>
    private sealed class Tap(HttpMessageHandler inner, List<string> fetched,
        Func<HttpRequestMessage, HttpResponseMessage, CancellationToken, Task<HttpResponseMessage>>? alter) : DelegatingHandler(inner)
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The inner answer is fetched first so that alter receives a real response to change.
            var answer = await base.SendAsync(request, cancellationToken);
            var file = request.RequestUri!.AbsolutePath.TrimStart('/');
            // Requests to other hosts and the manifest pass through unrecorded and unchanged.
            if (request.RequestUri.Host != "setup.rbxcdn.com" || file.EndsWith("rbxPkgManifest.txt", StringComparison.Ordinal)) return answer;
            lock (fetched) fetched.Add(file);
            return alter is null ? answer : await alter(request, answer, cancellationToken);
        }
    }
}
