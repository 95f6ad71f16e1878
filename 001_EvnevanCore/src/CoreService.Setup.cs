using System.Text.Json;
using System.Text.Json.Nodes;
using Evnevan.Core.Cleanup;

namespace Evnevan.Core;

public sealed partial class CoreService
{
    private const string SetupNotReady = "Evnevan cannot change installations in this build yet.";

    private JsonNode PreviewProfile(JsonElement args) => throw new InvalidOperationException(SetupNotReady);
    private JsonNode ApplyProfile(JsonElement args) => throw new InvalidOperationException(SetupNotReady);
    private JsonNode PreviewReset(JsonElement args) => throw new InvalidOperationException(SetupNotReady);
    private JsonNode ApplyReset(JsonElement args) => throw new InvalidOperationException(SetupNotReady);
    private JsonNode CreateSnapshot(JsonElement args) => throw new InvalidOperationException(SetupNotReady);
    private JsonNode DeleteSnapshot(JsonElement args) => throw new InvalidOperationException(SetupNotReady);
    private JsonNode PreviewRestore(JsonElement args) => throw new InvalidOperationException(SetupNotReady);
    private JsonNode RestoreSnapshot(JsonElement args) => throw new InvalidOperationException(SetupNotReady);
    private JsonNode Diagnostics() => throw new InvalidOperationException(SetupNotReady);
    private JsonNode LaunchPlan(JsonElement args) => throw new InvalidOperationException(SetupNotReady);
    private JsonArray SnapshotList() => [];

    public Task CheckBeforeDesktopLaunchAsync(string? installationId, CancellationToken cancellationToken) =>
        Task.FromException(new InvalidOperationException(SetupNotReady));

    public FileTally MeasureOldSnapshots(int keep) => default;
    public FileRemoval RemoveOldSnapshots(int keep) => default;
}
