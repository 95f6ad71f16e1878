using System.Text.Json.Nodes;
using Evnevan.Core.Activity;
using Evnevan.Core.Cosmetics;

namespace Evnevan.Core;

/// <summary>
/// The saved workspace: preferences, the selected profile and pack, the game library and the
/// profiles. Fields the core does not read are kept as the page saved them.
/// </summary>
internal static class Workspace
{
    public static IReadOnlySet<string> LaunchAfter { get; } = new HashSet<string>(["stay", "minimize", "close", "tray"]);
    public const int MaxProfileName = 60;

    public static JsonObject Default() => new()
    {
        ["preferences"] = new JsonObject
        {
            ["installationId"] = null,
            ["startWithWindows"] = false,
            ["closeRobloxOnLeave"] = true,
            ["launch"] = new JsonObject { ["after"] = "minimize", ["applyProfile"] = false },
        },
        ["selectedProfileId"] = null,
        ["equippedPackId"] = CoreService.StockPackId,
        ["library"] = new JsonArray(),
        ["profiles"] = new JsonArray(),
    };

    /// <summary>Refuses a state the rest of Evnevan could not read back.</summary>
    public static void Check(JsonObject state, IReadOnlySet<string> installations, string? current)
    {
        if (state["preferences"] is not JsonObject preferences)
            throw new ArgumentException("The workspace has no preferences.");
        var installation = Optional<string>(preferences, "installationId");
        if (installation is not null && installation != current && !installations.Contains(installation))
            throw new ArgumentException("That Roblox installation is not available.");
        Optional<bool>(preferences, "startWithWindows");
        Optional<bool>(preferences, "closeRobloxOnLeave");
        if (preferences["launch"] is { } launch)
        {
            if (launch is not JsonObject launchObject)
                throw new ArgumentException("The launch preferences must be an object.");
            if (Optional<string>(launchObject, "after") is { } after && !LaunchAfter.Contains(after))
                throw new ArgumentException("Choose what Evnevan does after a launch.");
            Optional<bool>(launchObject, "applyProfile");
        }
        if (Optional<string>(state, "equippedPackId") is { } pack && !InputValidation.SafeNameRegex().IsMatch(pack))
            throw new ArgumentException("The equipped pack id is not valid.");
        if (state["library"] is not (null or JsonArray) || state["library"] is JsonArray games && games.Any(game => game is not JsonObject))
            throw new ArgumentException("The game library must be a list of games.");

        var ids = new HashSet<string>(StringComparer.Ordinal);
        if (state["profiles"] is { } profiles)
        {
            if (profiles is not JsonArray list)
                throw new ArgumentException("The profiles must be a list.");
            foreach (var node in list)
            {
                if (node is not JsonObject profile)
                    throw new ArgumentException("A profile must be an object.");
                CheckProfile(profile);
                if (!ids.Add((string)profile["id"]!))
                    throw new ArgumentException("Two profiles have the same id.");
            }
        }
        if (Optional<string>(state, "selectedProfileId") is { } selected && !ids.Contains(selected))
            throw new ArgumentException("The selected profile does not exist.");
    }

    private static void CheckProfile(JsonObject profile)
    {
        if (Optional<string>(profile, "id") is not { } id || !InputValidation.SafeNameRegex().IsMatch(id))
            throw new ArgumentException("A profile id is not valid.");
        if (Optional<string>(profile, "name") is not { Length: > 0 and <= MaxProfileName })
            throw new ArgumentException("A profile needs a name of at most 60 characters.");
        if (profile["mods"] is { } mods)
        {
            if (mods is not JsonObject choices || choices.Any(pair => !RobloxMods.Kinds.Any(kind => RobloxMods.Key(kind) == pair.Key)
                || pair.Value is not (null or JsonValue) || pair.Value is JsonValue value && !value.TryGetValue(out string? _)))
                throw new ArgumentException("A profile's mods are not valid.");
        }
        if (profile["flags"] is { } flags)
        {
            if (flags is not JsonObject values || values.Any(pair => !LogLineParser.IsFlagName(pair.Key)
                || pair.Value is not JsonValue value
                || value.GetValueKind() is not (System.Text.Json.JsonValueKind.String or System.Text.Json.JsonValueKind.Number
                    or System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False)))
                throw new ArgumentException("A profile's flags are not valid.");
        }
    }

    private static T? Optional<T>(JsonObject owner, string name)
    {
        if (owner[name] is null) return default;
        if (owner[name] is JsonValue value && value.TryGetValue(out T? typed)) return typed;
        throw new ArgumentException("The workspace field " + name + " is not valid.");
    }
}
