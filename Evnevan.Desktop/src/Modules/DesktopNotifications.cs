using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evnevan.Core.Activity;
using Evnevan.Core.Games;
using Evnevan.Core.Social;
using Evnevan.Desktop.Shell;

namespace Evnevan.Desktop.Modules;

/// <summary>Everything the notifier and the polling loop reach out for.</summary>
public sealed class NotificationSources
{
    /// <summary>The page store the library and favorites live in.</summary>
    public required Func<JsonNode> State { get; init; }

    /// <summary>Recorded play time as of the given moment.</summary>
    public required Func<DateTimeOffset, PlaytimeStats> Playtime { get; init; }

    /// <summary>Turns public place ids into universe ids, batch by batch.</summary>
    public required Func<IReadOnlyList<string>, CancellationToken, Task<IReadOnlyList<ResolvedPlace>>> Resolve { get; init; }

    /// <summary>Fetches current game info for universe ids, batch by batch.</summary>
    public required Func<IReadOnlyList<string>, CancellationToken, Task<IReadOnlyList<GameInfo>>> Refresh { get; init; }

    /// <summary>Games by universe id.</summary>
    public required Func<IReadOnlyList<string>, CancellationToken, Task<IReadOnlyList<GameInfo>>> Games { get; init; }

    /// <summary>Cancels the game lookups made for toasts.</summary>
    public CancellationToken Lifetime { get; init; }

    public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;
}

/// <summary>Turns live observations into toasts, on the shell's notifier.</summary>
public sealed class DesktopNotifications
{
    public const string FileName = "notifications.json";

    /// <summary>What the page shows when its settings cannot be saved.</summary>
    public const string SaveFailedMessage = "Evnevan could not save your notification settings. Check your disk and try again.";

    /// <summary>How often the game poll runs.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(60);

    /// <summary>How long a first check waits, so startup stays free.</summary>
    public static readonly TimeSpan FirstCheckAfter = TimeSpan.FromMinutes(1);

    /// <summary>The shortest wait after a failed check.</summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(10);

    /// <summary>Games played this recently are watched, alongside the ones saved as favorites.</summary>
    public static readonly TimeSpan PlayedWithin = TimeSpan.FromDays(30);

    public const int MaxWatched = 100;
    private const int MaxFileBytes = 4096;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string path;
    private readonly NotificationSources sources;
    private readonly object gate = new();
    private NotificationSettings? settings;

    public FriendActivity Friends { get; } = new();

    public DesktopNotifications(string dataRoot, Notifier notifier, NotificationSources sources)
    {
        path = System.IO.Path.Combine(dataRoot ?? throw new ArgumentNullException(nameof(dataRoot)), FileName);
        Notifier = notifier ?? throw new ArgumentNullException(nameof(notifier));
        this.sources = sources ?? throw new ArgumentNullException(nameof(sources));
        Updates = new GameUpdates(dataRoot);
    }

    public Notifier Notifier { get; }
    public GameUpdates Updates { get; }

    /// <summary>What is switched on. The file is read once, on first use.</summary>
    public NotificationSettings Settings
    {
        // The file is read lazily under the gate, at most once unless Set replaces the value.
        get { lock (gate) return settings ??= Load(path); }
    }

    /// <summary>Saves the choices and makes them the ones that are read back.</summary>
    public NotificationSettings Set(NotificationSettings next)
    {
        ArgumentNullException.ThrowIfNull(next);
        bool update;
        lock (gate)
        {
            // The previous choices are loaded from the file first, so that switching game updates
            // on is judged against what was actually stored.
            var previous = settings ?? (settings = Load(path));
            // The file is written before the field is assigned, so a failed save leaves the
            // choices in memory as they were.
            try { Save(path, JsonSerializer.SerializeToUtf8Bytes(next, Json)); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            { throw new InvalidOperationException(SaveFailedMessage); }
            settings = next;

            // Switching game updates on forgets what was seen before.
            update = next.GameUpdates && !previous.GameUpdates;
        }
        // Updates.Forget runs after the gate is released, so the settings lock is not held while
        // it works.
        if (update) Updates.Forget();
        return next;
    }

    /// <summary>A friends check just finished. Works out who started playing since the last one and
    /// raises a toast for each, naming the game.</summary>
    public void FriendsLoaded(FriendsSeen seen)
    {
        // Observe runs even when the toast is off, so the friend state stays current and switching
        // it on later does not announce old starts.
        var starts = Friends.Observe(seen, sources.Now());
        if (starts.Count == 0 || !Settings.FriendActivity) return;
        // The task is not awaited, and AnnounceAsync catches its own lookup failures.
        _ = AnnounceAsync(starts);
    }

    /// <summary>Looks up the games' names, then raises one toast per start whose game could be named.</summary>
    internal async Task AnnounceAsync(IReadOnlyList<FriendStart> starts)
    {
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            // Each distinct universe id is looked up once, with up to MaxWatched ids per call. 250
            // distinct ids make three calls of 100, 100 and 50.
            foreach (var batch in starts.Select(start => start.UniverseId).Distinct(StringComparer.Ordinal).Chunk(MaxWatched))
                foreach (var game in await sources.Games(batch, sources.Lifetime))
                    names.TryAdd(game.UniverseId, game.Name);
        }
        catch (Exception)
        {
            // A failed lookup keeps whatever names were already found. Starts without a name get
            // no toast.
        }
        foreach (var start in starts)
        {
            // The setting is read again after the await, so switching it off during the lookup
            // stops the toasts.
            if (!names.TryGetValue(start.UniverseId, out var game) || !Settings.FriendActivity) continue;
            Notifier.Show(new Notification("Friend activity", start.DisplayName + " started playing " + game, NotificationPage.Profile(start.FriendId)));
        }
    }

    /// <summary>One pass: fetch the favorited and recently played games from Roblox and raise a toast
    /// for the games that were updated.</summary>
    public async Task<IReadOnlyList<GameInfo>> CheckGamesAsync(CancellationToken cancellation)
    {
        if (!Settings.GameUpdates) return [];
        var now = sources.Now();
        var (favorites, unresolved) = Favorites(sources.State());
        // Only favorites saved without a universe id go through Resolve.
        if (unresolved.Count > 0) favorites = await WithResolvedAsync(favorites, unresolved, cancellation);
        var watched = Watched(favorites, sources.Playtime(now), now);
        var fetched = watched.Count == 0 ? [] : await sources.Refresh(watched, cancellation);
        var updated = Updates.Look(fetched, now);
        // The setting is checked again because it may have been switched off while the fetch was
        // running.
        if (updated.Count > 0 && Settings.GameUpdates) Notifier.Show(GameNotification(updated));
        return updated;
    }

    /// <summary>The game and place ids in the library that are saved as favorites, in library order.</summary>
    internal static (List<(string? universe, string place)> favorites, List<string> unresolved) Favorites(JsonNode state)
    { var favorites = new List<(string? universe, string place)>(); var unresolved = new List<string>(); if (state is not JsonObject || state["library"] is not JsonArray library) return (favorites, unresolved); foreach (var node in library) { if (node is not JsonObject entry || entry["favorite"] is not JsonValue favorite || !favorite.TryGetValue<bool>(out var isFavorite) || !isFavorite) continue; var place = Text(entry["placeId"]); var universe = Text(entry["universeId"]); if (!GameIds.IsPlaceId(place)) continue; if (universe is not null && !GameIds.IsUniverseId(universe)) continue; favorites.Add((universe, place!)); if (universe is null) unresolved.Add(place!); } return (favorites, unresolved); }

    /// <summary>
    /// A RobloxApiException is swallowed, leaving those favorites without a universe id, and
    /// Watched then drops them. Other exceptions reach RunAsync, which retries.
    /// </summary>
    private async Task<List<(string?, string)>> WithResolvedAsync(List<(string? Universe, string Place)> favorites, List<string> places, CancellationToken cancellation)
    { var universeOf = new Dictionary<string, string>(StringComparer.Ordinal); try { foreach (var batch in places.Distinct(StringComparer.Ordinal).Chunk(MaxWatched)) foreach (var result in await sources.Resolve(batch, cancellation)) if (result.Game is not null) universeOf.TryAdd(result.PlaceId, result.Game.UniverseId); } catch (RobloxApiException) { } return favorites.Select(favorite => (favorite.Universe ?? universeOf.GetValueOrDefault(favorite.Place), favorite.Place)).ToList(); }

    /// <summary>Up to MaxWatched distinct universe ids, with favorites first.</summary>
    internal static IReadOnlyList<string> Watched(IEnumerable<(string? universe, string place)> favorites, PlaytimeStats stats, DateTimeOffset now)
    { List<string> watched = []; HashSet<string> seen = new(StringComparer.Ordinal); void Add(string? universe) { if (watched.Count < MaxWatched && GameIds.IsUniverseId(universe) && seen.Add(universe!)) watched.Add(universe!); } foreach (var favorite in favorites) Add(favorite.universe); foreach (var game in stats.Games.OrderByDescending(game => Time(game.LastPlayedAt) ?? DateTimeOffset.MinValue)) { if (Time(game.LastPlayedAt) is not { } played || now - played > PlayedWithin) continue; Add(game.UniverseId); } return watched; }

    /// <summary>
    /// For three updates the text reads "A and 2 more games were updated" and opens the library.
    /// For two it reads "1 more game".
    /// </summary>
    internal static Notification GameNotification(IReadOnlyList<GameInfo> updated) => updated.Count == 1 ? new("Game update", updated[0].Name + " was updated", NotificationPage.Game(updated[0].UniverseId)) : new("Game updates", $"{updated[0].Name} and {updated.Count - 1} more {(updated.Count == 2 ? "game" : "games")} were updated", NotificationPage.Library);

    /// <summary>When the next check may run: an hour after the last one, at the earliest a minute
    /// after startup. A future check time is ignored, whatever the clock is set to.</summary>
    public static DateTimeOffset FirstCheck(DateTimeOffset now, DateTimeOffset? checkedAt)
    {
        var firstAfter = now + FirstCheckAfter;
        // The last check is used only when it is not in the future and its hour-later point falls
        // after the startup delay. At 12:00, a check at 11:30 gives 12:30; a check at 10:00 gives
        // 12:01; a check at 12:30 is ignored and also gives 12:01.
        if (checkedAt is { } last && last <= now && last + CheckInterval > firstAfter) return last + CheckInterval;
        return firstAfter;
    }

    /// <summary>Checks every interval until cancelled. Never throws; each failure is retried.</summary>
    public async Task RunAsync(Func<TimeSpan, CancellationToken, Task> delay, CancellationToken lifetime)
    {
        DateTimeOffset next;
        try { next = FirstCheck(sources.Now(), Updates.CheckedAt); }
        catch (Exception) { next = sources.Now() + FirstCheckAfter; }
        while (!lifetime.IsCancellationRequested)
        {
            var wait = next - sources.Now();
            if (wait > TimeSpan.Zero)
            {
                // Each wait is capped at one interval and the loop then recomputes it, so a change
                // to the clock is noticed within an hour at most.
                try { await delay(wait < CheckInterval ? wait : CheckInterval, lifetime); }
                catch (OperationCanceledException) { break; }
                continue;
            }
            try
            {
                await CheckGamesAsync(lifetime);
                // The next check is timed from when this one finished, not from when it was due.
                next = sources.Now() + CheckInterval;
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            { break; }
            catch (Exception)
            {
                // After a failure the next check comes after RetryAfter (10 minutes) rather than a
                // full interval.
                next = sources.Now() + RetryAfter;
            }
        }
    }

    /// <summary>Reads the three choices. Only a JSON bool is accepted. A missing server join choice
    /// counts as on, unless all three are required.</summary>
    internal static NotificationSettings? Read(JsonElement element, bool requireAll = false)
    {
        if (element.ValueKind != JsonValueKind.Object) return null;
        bool? friendActivity = null, gameUpdates = null, serverJoin = null;
        foreach (var property in element.EnumerateObject())
        {
            // Any value that is not a JSON bool, any unknown name, or any repeated name rejects
            // the whole object.
            var value = property.Value.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => (bool?)null };
            if (value is not { } flag) return null;
            switch (property.Name)
            {
                case "friendActivity": if (friendActivity is not null) return null; friendActivity = flag; break;
                case "gameUpdates": if (gameUpdates is not null) return null; gameUpdates = flag; break;
                case "serverJoin": if (serverJoin is not null) return null; serverJoin = flag; break;
                default: return null;
            }
        }
        if (requireAll && serverJoin is null) return null;
        // friendActivity and gameUpdates must both be present. Without them the result is null,
        // and Load falls back to the defaults.
        return friendActivity is not { } friend || gameUpdates is not { } game ? null : new(friend, game, serverJoin ?? true);
    }

    /// <summary>A session's Roblox log recorded a join. The toast task is never awaited, so notifying
    /// cannot hold the log loop.</summary>
    public void ServerJoined(ServerSeen seen, ServerPlace place)
    {
        if (!Settings.ServerJoin) return;
        _ = AnnounceServerAsync(seen, place);
    }

    /// <summary>Finds which game it is for, then toasts. The message falls back to the server's location
    /// when the game cannot be named; the game name is never guessed.</summary>
    internal async Task AnnounceServerAsync(ServerSeen seen, ServerPlace place)
    {
        string? name = null;
        if (seen.UniverseId is { } universe)
            try
            {
                var games = await sources.Games([universe], sources.Lifetime);
                name = games.FirstOrDefault(game => game.UniverseId == universe)?.Name;
            }
            catch (Exception)
            {
            }
        // The setting is checked again after the lookup, because it may have been switched off
        // meanwhile.
        if (!Settings.ServerJoin) return;
        var page = seen.UniverseId is { } opened ? NotificationPage.Game(opened) : NotificationPage.Library;
        Notifier.Show(name is null ? new Notification("Joined a server", $"On a server in {place.City}, {place.Region}, {place.Country}", page) : new Notification("Joined a server", "Playing " + name + " on a server in " + place.Short, page));
    }

    private static NotificationSettings Load(string path)
    {
        try
        {
            // A reparse point is not followed; the defaults are used instead.
            if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return NotificationSettings.Default;
            // Other handles may write or delete the file while it is read, so a concurrent Save
            // can still replace it.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            // A file over 4096 bytes yields the defaults without being read, which also keeps the
            // int cast in range.
            if (stream.Length > MaxFileBytes) return NotificationSettings.Default;
            var bytes = new byte[(int)stream.Length];
            stream.ReadExactly(bytes);
            // The accepted shape is one flat object, so nesting deeper than four levels fails as a
            // JsonException.
            using var document = JsonDocument.Parse(bytes, new() { MaxDepth = 4 });
            return Read(document.RootElement) ?? NotificationSettings.Default;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        { return NotificationSettings.Default; }
    }

    private static void Save(string path, byte[] bytes)
    {
        // The temporary file sits beside the target, so the move replaces it in one step. The
        // random name keeps concurrent saves from colliding.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { file.Write(bytes); file.Flush(flushToDisk: true); }
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // After a successful move there is nothing left to delete. Delete errors are swallowed
            // so the original failure is the one that propagates.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    private static string? Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>
    /// A timestamp without an offset is read as UTC. Unparseable text becomes null, and such a game
    /// is not watched.
    /// </summary>
    private static DateTimeOffset? Time(string? text) => text is not null && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var time) ? time : null;
}
