using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Evnevan.Core.Activity;

namespace Evnevan.Core.Social;

/// <summary>One owned place, shaped as the wire entry is.</summary>
public sealed record LibraryGame(string UniverseId, string PlaceId, string Name, bool Favorite, string AddedAt);

/// <summary>The equipped pack, as far as the wire needs to know it.</summary>
public sealed record PackFacts(
    string Id, string Name, bool BuiltIn, string Accent, string Base, string? Scene);

/// <summary>The workspace as the companion sees it.</summary>
public sealed record WorkspaceFacts(IReadOnlyList<LibraryGame> Library, PackFacts? EquippedPack)
{
    public const string FallbackPackId = CoreService.StockPackId;

    public static WorkspaceFacts From(JsonNode state, JsonNode packs)
    {
        var library = new List<LibraryGame>();
        // A non-object state or a missing library gives an empty list, and the pack is still
        // resolved.
        if (state is JsonObject && state["library"] is JsonArray entries)
            foreach (var entry in entries)
            {
                var game = Entry(entry);
                if (game is not null) library.Add(game);
            }

        PackFacts? pack = null;
        // If packs is not an array, EquippedPack stays null.
        if (packs is JsonArray all)
        {
            // A missing or unknown equipped id falls back to the stock pack.
            var equipped = state is JsonObject ? Text(state["equippedPackId"]) : null;
            // Pack returns null for a malformed entry as well as a missing one, so an equipped
            // pack with a bad name or colour also falls back to the stock pack.
            pack = Pack(all, equipped) ?? Pack(all, FallbackPackId);
        }
        return new WorkspaceFacts(library, pack);
    }

    private static LibraryGame? Entry(JsonNode? node)
    {
        if (node is not JsonObject entry) return null;
        var place = Text(entry["placeId"]);
        var name = Text(entry["name"]);
        // The stored time is whatever SocialJson.Time returns, not the raw addedAt text.
        // Unparseable times drop the entry.
        var added = SocialJson.Time(Text(entry["addedAt"]));
        var universe = entry["universeId"] is null ? null : Text(entry["universeId"]);
        if (!Evnevan.Core.Games.GameIds.IsPlaceId(place) || !SocialJson.IsLine(name, 120)
            || added is null) return null;
        // An absent universeId is allowed, but one that is present and invalid, including a
        // non-string, rejects the entry.
        if (entry["universeId"] is not null && !Evnevan.Core.Games.GameIds.IsUniverseId(universe)) return null;
        // Favorite must be a real JSON boolean. A missing flag drops the whole entry instead of
        // defaulting to false.
        if (entry["favorite"] is not JsonValue flag || !flag.TryGetValue(out bool favorite)) return null;
        return new LibraryGame(universe, place, name!, favorite, added);
    }

    private static PackFacts? Pack(JsonArray packs, string? id)
    {
        if (id is null) return null;
        try
        {
            foreach (var node in packs)
            {
                // Only the first entry with a matching id is read. If it is malformed, the result
                // is null and later duplicates are not tried.
                if (node is not JsonObject pack || Text(pack["id"]) != id) continue;
                var name = Text(pack["name"]);
                // BuiltIn is false unless the field is an explicit true boolean.
                var builtIn = pack["builtIn"] is JsonValue flag && flag.TryGetValue(out bool stock) && stock;
                var palette = pack["launcher"]?["palette"];
                var accent = Text(palette?["accent"]);
                var baseColor = Text(palette?["base"]);
                var background = pack["launcher"]?["background"];
                // The scene is read only when the background kind is exactly "scene".
                var scene = Text(background?["kind"]) == "scene" ? Text(background?["scene"]) : null;
                if (!SocialJson.IsLine(name, 40) || !SocialJson.IsHexColor(accent)
                    || !SocialJson.IsHexColor(baseColor)) return null;
                // An unrecognised scene is dropped to null, but the pack itself is kept.
                return new PackFacts(id, name!, builtIn, accent!, baseColor!,
                    scene is not null && SocialJson.Scenes.Contains(scene) ? scene : null);
            }
        }
        catch (InvalidOperationException)
        {
            // A pack entry of the wrong shape counts as no pack.
        }
        return null;
    }

    /// <summary>
    /// Non-string values such as numbers, objects or booleans read as null rather than being
    /// converted.
    /// </summary>
    private static string? Text(JsonNode? node) => node is JsonValue value && value.TryGetValue(out string? text)
        ? text : null;
}

/// <summary>Everything the projection and the loop reach is a delegate the app
/// supplies.</summary>
public sealed class SocialSources
{
    public required Func<CurrentActivity> Activity { get; init; }
    public required Func<DateTimeOffset, PlaytimeStats> Playtime { get; init; }
    public required Func<CancellationToken, Task<WorkspaceFacts>> Workspace { get; init; }
    public required Func<bool> WindowVisible { get; init; }
    /// <summary>Subscribes the installation's own friends relay for as long as
    /// this answers true; false holds no connection at all.</summary>
    public Func<bool> WatchFriends { get; init; }
}

/// <summary>The switches that travel in the wire's sharing object; a private
/// profile shares none of them.</summary>
public sealed record Sharing(bool Favorites, bool Playtime, bool Flair)
{
    /// <summary>
    /// Null privacy yields null. A private profile overrides the favorites and playtime flags, and
    /// flair is shared whenever the profile is not private.
    /// </summary>
    public static Sharing? Of(Privacy? privacy) => privacy is null ? null
        : privacy.Visibility == "private"
        ? new Sharing(false, false, false)
        : new Sharing(privacy.ShowFavorites, privacy.ShowPlaytime, true);
}

/// <summary>The service connection the sync loop drives.</summary>
public interface ISyncClient
{
    Privacy Privacy { get; }
    /// <summary>The signed-in account's own flair, as the service returned it.</summary>
    Flair Flair { get; }
    /// <summary>Whether the account is on the paid tier; false unless the
    /// connection reports it.</summary>
    bool Pro => false;
    /// <summary>The games the account has chosen to share; null unless the
    /// connection reports them.</summary>
    IReadOnlyList<string>? ChosenGames => null;
    Task PostPresenceAsync(PresenceBeat beat, CancellationToken cancellation);
    Task PutGamesAsync(SharedGames games, CancellationToken cancellation);
    Task UpdateFlairAsync(Flair flair, CancellationToken cancellation);
    /// <summary>Called when the sharing settings change.</summary>
    void SharingChanged();
    Task RefreshListsAsync(CancellationToken cancellation);
    Task WatchFriendsAsync(CancellationToken cancellation);
}
