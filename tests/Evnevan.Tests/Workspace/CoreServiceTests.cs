/*
 * Exercises CoreService over a temporary data folder and a fixture install folder whose Versions
 * directory holds a RobloxPlayerBeta.exe, which is enough for the core to list a roblox
 * installation. Requests go through ExecuteAsync by name with JSON arguments; save_state stores
 * the workspace and bootstrap reads it back. Changes to the install follow a preview, then an
 * apply: the apply must echo the preview's fingerprint and is refused if the files changed in
 * between. Applies, resets and manual snapshots leave backups that restore, delete and cleanup
 * work on, and diagnostics reads a player log from the fixture.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evnevan.Core;

namespace Evnevan.Tests.Workspace;

public sealed class CoreServiceTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("evnevan-core-").FullName;
    private readonly string data;
    private readonly string fixture;
    private readonly string player;

    public CoreServiceTests()
    {
        data = Path.Combine(root, "data");
        fixture = Path.Combine(root, "fixture");
        // The launch plan tests expect this very exe as the executable of the roblox installation.
        player = Path.Combine(fixture, "Versions", "version-0123456789abcdef");
        Directory.CreateDirectory(player);
        File.WriteAllText(Path.Combine(player, "RobloxPlayerBeta.exe"), "player");
    }

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// A new instance over the same folders stands for a fresh session, which is how the first test
    /// shows state surviving one.
    /// </summary>
    private CoreService Core() => new(data, fixture);

    private static JsonElement Args(string json) => JsonDocument.Parse(json).RootElement;

    private static async Task<JsonNode> Run(CoreService core, string method, string json = "{}") =>
        (JsonNode)(await core.ExecuteAsync(method, Args(json)))!;

    /// <summary>
    /// The night profile sets two flags, and the preferences select the roblox installation, so
    /// apply has something to write.
    /// </summary>
    private const string State = """
        {"state":{"preferences":{"installationId":"roblox","launch":{"after":"tray","applyProfile":true}},
          "selectedProfileId":"night","equippedPackId":"nebula","library":[],
          "profiles":[{"id":"night","name":"Night","mods":{},"flags":{"FFlagDebugSky":true,"DFIntFrames":240}}]}}
        """;

    [Fact]
    public async Task SavedStateComesBackInANewSession()
    {
        var saved = await Run(Core(), "save_state", State);

        var core = Core();
        var workspace = await Run(core, "bootstrap");
        Assert.Equal("tray", (string?)workspace["state"]!["preferences"]!["launch"]!["after"]);
        // What save_state returns equals, node for node, the state bootstrap reads back.
        Assert.True(JsonNode.DeepEquals(saved, workspace["state"]));
        Assert.Equal("roblox", (string?)workspace["installations"]![0]!["id"]);
        Assert.Equal("roblox", core.CurrentInstallationId());
        // The save leaves no .tmp file behind in the data folder.
        Assert.Empty(Directory.GetFiles(data, "*.tmp"));
    }

    [Theory]
    [InlineData("""{"state":[]}""")]
    [InlineData("""{"state":{"preferences":{"installationId":"Player-gone"}}}""")]
    [InlineData("""{"state":{"preferences":{"launch":{"after":"explode"}}}}""")]
    [InlineData("""{"state":{"preferences":{},"selectedProfileId":"missing"}}""")]
    [InlineData("""{"state":{"preferences":{},"profiles":[{"id":"a/b","name":"Bad"}]}}""")]
    public async Task RefusesAStateItCouldNotReadBack(string json)
    {
        var core = Core();
        await Assert.ThrowsAsync<ArgumentException>(() => core.ExecuteAsync("save_state", Args(json)));
        // A refused state writes no state file at all.
        Assert.False(File.Exists(Path.Combine(data, CoreService.StateFile)));
    }

    [Fact]
    public Task RefusesAnUnknownRequest() =>
        Assert.ThrowsAsync<ArgumentException>(() => Core().ExecuteAsync("format_disk", Args("{}")));

    private string Flags => Path.Combine(player, "ClientSettings", "ClientAppSettings.json");

    /// <summary>
    /// Fails fast if the preview says nothing can be applied, then copies its fingerprint into the
    /// apply arguments unchanged.
    /// </summary>
    private static async Task<JsonNode> Applied(CoreService core, string preview, string apply, string json)
    {
        var seen = await Run(core, preview, json);
        Assert.True((bool)seen["canApply"]!);
        var args = JsonNode.Parse(json)!.AsObject();
        args["previewFingerprint"] = (string?)seen["fingerprint"];
        return await Run(core, apply, args.ToJsonString());
    }

    private const string NightOnRoblox = """{"profileId":"night","installationId":"roblox"}""";

    [Fact]
    public async Task AppliesAProfileAfterBackingUpWhatItChanges()
    {
        var core = Core();
        await Run(core, "save_state", State);
        Directory.CreateDirectory(Path.GetDirectoryName(Flags)!);
        // Starts from an empty flags object so the profile has changes to make.
        File.WriteAllText(Flags, "{}");

        var preview = await Run(core, "preview_profile", NightOnRoblox);
        // Preview paths are relative to the installation and use forward slashes.
        Assert.Equal("ClientSettings/ClientAppSettings.json", (string?)preview["files"]![0]!["path"]);
        var applied = await Applied(core, "preview_profile", "apply_profile", NightOnRoblox);

        Assert.Equal(240, (int)JsonNode.Parse(File.ReadAllText(Flags))!["DFIntFrames"]!);
        // The apply's backup is the only snapshot at this point, so it is first and is marked
        // automatic.
        var backup = (await Run(core, "bootstrap"))["snapshots"]![0]!;
        Assert.Equal((string?)applied["snapshotId"], (string?)backup["id"]);
        Assert.Equal("automatic", (string?)backup["kind"]);
        // Once applied, a new preview finds nothing left to change.
        Assert.False((bool)(await Run(core, "preview_profile", NightOnRoblox))["canApply"]!);
    }

    [Fact]
    public async Task RefusesAnApplyWhenTheInstallationChangedSinceThePreview()
    {
        var core = Core();
        await Run(core, "save_state", State);
        // The preview is taken before the flags file exists; writing it afterwards makes the
        // fingerprint stale.
        var preview = await Run(core, "preview_profile", NightOnRoblox);
        Directory.CreateDirectory(Path.GetDirectoryName(Flags)!);
        File.WriteAllText(Flags, """{"FFlagMine":true}""");

        var args = JsonNode.Parse(NightOnRoblox)!.AsObject();
        args["previewFingerprint"] = (string?)preview["fingerprint"];
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => core.ExecuteAsync("apply_profile", Args(args.ToJsonString())));
        Assert.Equal(CoreService.StalePreview, refused.Message);
        // The refused apply leaves the user's file as it was.
        Assert.Equal("""{"FFlagMine":true}""", File.ReadAllText(Flags));
    }

    [Fact]
    public async Task ResetPutsBackWhatRobloxShipped()
    {
        var core = Core();
        await Run(core, "save_state", State);
        await Applied(core, "preview_profile", "apply_profile", NightOnRoblox);
        Assert.Equal(["ClientSettings/ClientAppSettings.json"], core.ModifiedFiles("roblox"));

        var preview = await Run(core, "preview_reset", """{"installationId":"roblox"}""");
        // The flags file did not exist before the first apply, so resetting to what shipped
        // removes it.
        Assert.Equal("remove", (string?)preview["files"]![0]!["action"]);
        await Applied(core, "preview_reset", "apply_reset", """{"installationId":"roblox"}""");

        Assert.False(File.Exists(Flags));
        Assert.Empty(core.ModifiedFiles("roblox"));
    }

    [Fact]
    public async Task RestoresAndDeletesTheManualBackup()
    {
        var core = Core();
        await Run(core, "save_state", State);
        await Applied(core, "preview_profile", "apply_profile", NightOnRoblox);
        // Keeps the applied content so the restore can be compared with it after the file is
        // overwritten.
        var setUp = File.ReadAllText(Flags);
        var made = await Run(core, "create_snapshot", """{"installationId":"roblox"}""");
        Assert.Contains(made.AsArray(), snapshot => (string?)snapshot!["id"] == CoreService.ManualSnapshotId);
        File.WriteAllText(Flags, "{}");

        await Applied(core, "preview_restore", "restore_snapshot", """{"snapshotId":"manual"}""");
        Assert.Equal(setUp, File.ReadAllText(Flags));

        var left = await Run(core, "delete_snapshot", """{"snapshotId":"manual"}""");
        Assert.DoesNotContain(left.AsArray(), snapshot => (string?)snapshot!["id"] == CoreService.ManualSnapshotId);
        // After deletion the manual snapshot can no longer be previewed.
        await Assert.ThrowsAsync<ArgumentException>(() => core.ExecuteAsync("preview_restore", Args("""{"snapshotId":"manual"}""")));
    }

    [Fact]
    public async Task CleanupTakesOnlyAutomaticBackupsPastTheNewest()
    {
        var core = Core();
        await Run(core, "save_state", State);
        await Applied(core, "preview_profile", "apply_profile", NightOnRoblox);
        await Run(core, "create_snapshot", """{"installationId":"roblox"}""");
        await Applied(core, "preview_reset", "apply_reset", """{"installationId":"roblox"}""");

        // Keeps one automatic backup: of the apply backup, the manual snapshot and the reset
        // backup, only the first is old.
        var old = core.MeasureOldSnapshots(1);
        Assert.Equal(1, old.Files);   // the first apply's backup: the file did not exist, so only its record
        // The removal matches the measurement, with 0 in the third field.
        Assert.Equal(new Evnevan.Core.Cleanup.FileRemoval(1, old.Bytes, 0), core.RemoveOldSnapshots(1));
        // The manual snapshot and the newest automatic one remain.
        Assert.Equal(2, (await Run(core, "bootstrap"))["snapshots"]!.AsArray().Count);
    }

    /// <summary>
    /// With an installation, the plan runs the player exe with the place URI as its one argument;
    /// with none, it shell-executes the URI and passes no arguments.
    /// </summary>
    [Theory]
    [InlineData("""{"installationId":"roblox","profileId":null,"placeId":"1818"}""", false, "roblox://placeId=1818")]
    [InlineData("""{"installationId":null,"profileId":null,"placeId":"1818"}""", true, null)]
    public async Task PlansALaunchOfAPlace(string json, bool shell, string? argument)
    {
        var plan = await Run(Core(), "launch_plan", json);

        Assert.Equal(shell, (bool)plan["useShellExecute"]!);
        Assert.Equal(shell ? "roblox://placeId=1818" : Path.Combine(player, "RobloxPlayerBeta.exe"), (string?)plan["executable"]);
        Assert.Equal(argument, (string?)plan["arguments"]!.AsArray().SingleOrDefault());
    }

    /// <summary>
    /// Rows: a place id that is not numeric, no installation and no place, and a profile that does
    /// not exist.
    /// </summary>
    [Theory]
    [InlineData("""{"installationId":"roblox","placeId":"place"}""")]
    [InlineData("""{"installationId":null}""")]
    [InlineData("""{"installationId":"roblox","profileId":"gone"}""")]
    public Task RefusesALaunchPlanItCannotMake(string json) =>
        Assert.ThrowsAsync<ArgumentException>(() => Core().ExecuteAsync("launch_plan", Args(json)));

    [Fact]
    public async Task ChecksTheInstallationBeforeADesktopLaunch()
    {
        var core = Core();
        // The existing installation passes; an unknown one throws InvalidOperationException.
        await core.CheckBeforeDesktopLaunchAsync("roblox", CancellationToken.None);
        await Assert.ThrowsAsync<InvalidOperationException>(() => core.CheckBeforeDesktopLaunchAsync("Player-gone", CancellationToken.None));
    }

    [Fact]
    public async Task DiagnosesTheSelectionAndTheFlagsRobloxLoaded()
    {
        var core = Core();
        await Run(core, "save_state", State);
        await Applied(core, "preview_profile", "apply_profile", NightOnRoblox);
        Directory.CreateDirectory(Path.Combine(fixture, "logs"));
        // The log says both flags were applied and FFlagDebugSky was denied, and the report keeps
        // only DFIntFrames as loaded.
        File.WriteAllLines(Path.Combine(fixture, "logs", "0.650.0.6500123_20260102T030405Z_Player_A1B2C_last.log"),
        [
            """2026-01-02T03:04:06.000Z,1.000000,1a2b,6 [FLog::ClientSettings] Applied: "{"DFIntFrames":"240","FFlagDebugSky":"True"}" """.TrimEnd(),
            "2026-01-02T03:04:07.000Z,2.000000,1a2b,6 [FLog::ClientSettings] Denied: FFlagDebugSky",
        ]);

        var report = await Run(core, "diagnostics");

        // The one modified file is the flags file the earlier apply wrote.
        Assert.Equal(1, (int)report["selection"]!["modifiedFiles"]!);
        Assert.Equal("DFIntFrames", (string?)report["flags"]!["loaded"]!.AsArray().Single());
        Assert.Equal("FFlagDebugSky", (string?)report["flags"]!["denied"]!.AsArray().Single());
        Assert.Null(report["processes"]);
    }
}
