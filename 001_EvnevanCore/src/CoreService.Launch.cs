using System.Text.Json;
using System.Text.Json.Nodes;
using Evnevan.Core.Games;

namespace Evnevan.Core;

public sealed partial class CoreService
{
    public const string PlaceLinkPrefix = "roblox://placeId=";

    /// <summary>
    /// How to start Roblox: the selected installation's executable with the place link as its one
    /// argument, or, with no installation, the place link handed to the shell.
    /// </summary>
    private JsonNode LaunchPlan(JsonElement args)
    {
        if (args.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("A launch takes an installationId, a profileId and an optional placeId.");
        var installationId = Optional(args, "installationId");
        var placeId = Optional(args, "placeId");
        if (placeId is not null && !GameIds.IsPlaceId(placeId))
            throw new ArgumentException("That is not a Roblox place.");
        if (Optional(args, "profileId") is { } profileId
            && (LoadStateSnapshot()["profiles"] as JsonArray ?? []).All(profile => (string?)profile?["id"] != profileId))
            throw new ArgumentException("That profile no longer exists.");
        var link = placeId is null ? null : PlaceLinkPrefix + placeId;
        if (installationId is null)
        {
            return new JsonObject
            {
                ["executable"] = link ?? throw new ArgumentException("Choose a Roblox installation or a game to launch."),
                ["useShellExecute"] = true,
                ["arguments"] = new JsonArray(),
            };
        }
        return new JsonObject
        {
            ["executable"] = InstallationOf(installationId).Executable,
            ["useShellExecute"] = false,
            ["arguments"] = link is null ? new JsonArray() : new JsonArray(link),
        };
    }

    /// <summary>
    /// Refuses a launch of an installation that is gone, or of a managed Player that did not pass
    /// verification. A launch with no installation goes to the shell and needs no check here.
    /// </summary>
    public Task CheckBeforeDesktopLaunchAsync(string? installationId, CancellationToken cancellationToken) =>
        installationId is null ? Task.CompletedTask : Task.Run(() =>
        {
            if (InstallationOf(installationId).Managed && !IsVerifiedManagedInstallationId(installationId))
                throw new InvalidOperationException("The Evnevan-managed Player could not be verified. Repair it in Settings, or choose another Player.");
        }, cancellationToken);

    private JsonNode Diagnostics() => throw new InvalidOperationException("Diagnostics are not available in this build yet.");

    /// <summary>A string field, or null when it is absent or null; any other kind is refused.</summary>
    private static string? Optional(JsonElement args, string name)
    {
        if (!args.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null) return null;
        if (value.ValueKind != JsonValueKind.String) throw new ArgumentException("The request's " + name + " is not valid.");
        return value.GetString();
    }
}
