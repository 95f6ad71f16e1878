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
        player = Path.Combine(fixture, "Versions", "version-0123456789abcdef");
        Directory.CreateDirectory(player);
        File.WriteAllText(Path.Combine(player, "RobloxPlayerBeta.exe"), "player");
    }

    public void Dispose() => Directory.Delete(root, recursive: true);

    private CoreService Core() => new(data, fixture);

    private static JsonElement Args(string json) => JsonDocument.Parse(json).RootElement;

    private static async Task<JsonNode> Run(CoreService core, string method, string json = "{}") =>
        (JsonNode)(await core.ExecuteAsync(method, Args(json)))!;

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
        Assert.True(JsonNode.DeepEquals(saved, workspace["state"]));
        Assert.Equal("roblox", (string?)workspace["installations"]![0]!["id"]);
        Assert.Equal("roblox", core.CurrentInstallationId());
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
        Assert.False(File.Exists(Path.Combine(data, CoreService.StateFile)));
    }

    [Fact]
    public Task RefusesAnUnknownRequest() =>
        Assert.ThrowsAsync<ArgumentException>(() => Core().ExecuteAsync("format_disk", Args("{}")));
}
