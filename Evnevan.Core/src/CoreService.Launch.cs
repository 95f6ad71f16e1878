using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evnevan.Core.Activity;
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

    /// <summary>
    /// What support needs to see: the selection and whether it is set up, the installations, the fast
    /// flags the newest Player log says Roblox loaded and denied, the unreadable session lines, and
    /// the Roblox processes (never looked at with a fixture).
    /// </summary>
    private JsonNode Diagnostics()
    {
        var selected = CurrentInstallationId();
        var installation = FindInstallations().FirstOrDefault(found => found.Id == selected);
        var flags = AppliedFlags();
        return new JsonObject
        {
            ["generatedAt"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            ["version"] = typeof(CoreService).Assembly.GetName().Version?.ToString(3),
            ["os"] = RuntimeInformation.OSDescription,
            ["fixture"] = fixtureRoot is not null,
            ["selection"] = new JsonObject
            {
                ["installationId"] = selected,
                ["installed"] = installation is not null,
                ["managed"] = installation?.Managed ?? false,
                ["verified"] = HasVerifiedManagedSelection(),
                ["modifiedFiles"] = installation is null ? 0 : StockRecord(installation).Count,
            },
            ["installations"] = Installations(),
            ["flags"] = flags is null ? null : new JsonObject
            {
                ["observedAt"] = flags.ObservedAt,
                ["loaded"] = new JsonArray(flags.Loaded.Select(name => (JsonNode)name).ToArray()),
                ["denied"] = new JsonArray(flags.Denied.Select(name => (JsonNode)name).ToArray()),
            },
            ["sessions"] = new JsonObject { ["corruptLines"] = new SessionStore(dataRoot).CorruptLines },
            ["processes"] = fixtureRoot is not null ? null : new JsonArray(RobloxPresence.OnThisPC.Look().Processes
                .Select(process => (JsonNode)new JsonObject
                {
                    ["id"] = process.Id,
                    ["launcher"] = process.Launcher,
                    ["window"] = process.HasWindow,
                    ["tray"] = process.ToTray,
                }).ToArray()),
        };
    }

    /// <summary>The settings dump and flag denials of the newest Player log, or null without one.</summary>
    private AppliedReport? AppliedFlags()
    {
        var logs = new DirectoryInfo(Path.Combine(RobloxFolder(), "logs"));
        var newest = logs.Exists
            ? logs.EnumerateFiles("*.log")
                .Select(file => (File: file, Started: LogLineParser.TryReadPlayerLogName(file.Name, out var at) ? at : (DateTimeOffset?)null))
                .Where(log => log.Started is not null)
                .MaxBy(log => log.Started).File
            : null;
        if (newest is null) return null;
        var reader = new AppliedFlagsReader();
        // Roblox keeps writing its log while it runs.
        using (var text = new StreamReader(new FileStream(newest.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
        {
            while (text.ReadLine() is { } raw)
            {
                reader.Feed(raw, LogLineParser.Line(raw));
            }
        }
        reader.Finish();
        return reader.Report;
    }

    /// <summary>A string field, or null when it is absent or null; any other kind is refused.</summary>
    private static string? Optional(JsonElement args, string name)
    {
        if (!args.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null) return null;
        if (value.ValueKind != JsonValueKind.String) throw new ArgumentException("The request's " + name + " is not valid.");
        return value.GetString();
    }
}
