using System.Collections.ObjectModel;
using System.Text.Json;
using Evnevan.Core.Activity;

namespace Evnevan.Core.Social;

/// <summary>Keeps friends up to date on two things: what the person is doing
/// and which games they share. The person's privacy choices decide how much of
/// each leaves the machine.</summary>
/// <remarks>At most three heartbeats in any 65-second window, so a restart or an
/// anomaly cannot breach the remote beats-per-minute limit. A refusal is
/// remembered for more than a minute, so the next minute does not repeat it.</remarks>
public sealed class PresenceSync
{
    /// <summary>How often an unchanged beat is sent again.</summary>
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(60);
    /// <summary>The window in which the limit counts — a little longer than the interval.</summary>
    public static readonly TimeSpan BeatWindow = TimeSpan.FromSeconds(65);
    public const int BeatsPerWindow = 3;
    /// <summary>How long shared games stand before they are shared again.</summary>
    public static readonly TimeSpan GamesInterval = TimeSpan.FromHours(24);
    /// <summary>
    /// After a failed share, the next attempt waits this long instead of the full day.
    /// </summary>
    public static readonly TimeSpan GamesRetry = TimeSpan.FromMinutes(5);
    /// <summary>How soon after a session begins or ends the games are shared again.</summary>
    public static readonly TimeSpan AfterSession = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan AfterSave = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan ListsInterval = TimeSpan.FromSeconds(60);
    public const int MaxFavorites = 10;
    /// <summary>
    /// Playtime figures are clamped to 0..MaxSeconds before they leave the machine.
    /// </summary>
    public const long MaxSeconds = 1_000_000_000_000L;

    private static readonly PresenceBeat OnlineBeat = new("online");

    private readonly SocialSources sources;
    private readonly object gate = new();
    private readonly Queue<DateTimeOffset> beats = new();
    private DateTimeOffset quietUntil = DateTimeOffset.MinValue;
    private PresenceBeat? lastBeat;
    private DateTimeOffset lastBeatAt = DateTimeOffset.MinValue;
    private string? openSession;
    private string? endedSession;
    private DateTimeOffset gamesDue;
    private DateTimeOffset? saveCheck;
    private string? synced;
    private Sharing? sharing;
    private bool sharingNews;
    private DateTimeOffset listsAt;
    private DateTimeOffset watchAt;

    /// <summary>Creates the loop.</summary>
    public PresenceSync(SocialSources sources)
    {
        this.sources = sources ?? throw new ArgumentNullException(nameof(sources));
    }

    /// <summary>Clears the slate: the next step decides what the server knows
    /// from what is true. The current session is taken as already known, so a
    /// sign-in while someone plays does not count as a session change.</summary>
    public void Reset(DateTimeOffset now)
    {
        var current = ActivityNow();
        lock (gate)
        {
            // The beat queue and quietUntil are kept across a reset, so a reset cannot reopen the
            // window limit or end a refusal early.
            lastBeat = null;
            lastBeatAt = DateTimeOffset.MinValue;
            // With the open session pre-set, the first step sees no change and does not bring the
            // games share forward.
            openSession = OpenId(current);
            endedSession = EndedId(current);
            // The games are shared on the first step after a reset.
            gamesDue = now;
            saveCheck = null;
            synced = null;
            sharing = null;
            sharingNews = false;
            // The lists wait a full minute after a reset before their first refresh or watch.
            listsAt = now;
            watchAt = now;
        }
    }

    /// <summary>The library or workspace file changed on disk; give Roblox a
    /// moment to finish writing, then check what it is now.</summary>
    public void WorkspaceChanged(DateTimeOffset now)
    {
        // Each change pushes the check out again, so a burst of writes leads to one check ten
        // seconds after the last.
        lock (gate) saveCheck = now + AfterSave;
    }

    /// <summary>One pass: send presence if it changed or is due, and share games
    /// and flair if anything did.</summary>
    public async Task StepAsync(ISyncClient client, DateTimeOffset now, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(client);
        var current = ActivityNow();
        // Sessions are noted before the games step, so a session change moves gamesDue within this
        // same pass.
        NoteSessions(current, now);
        await PresenceAsync(client, current, now, cancellation);
        await GamesAsync(client, now, cancellation);
        await ListsAsync(client, now, cancellation);
    }

    /// <summary>What may be shared, from what is known — no network. Without a
    /// choice, the ten most played games favourited in the library; with Pro's
    /// <paramref name="chosen"/> set, those of them still in the library, in the
    /// person's order. Playtime is only shared when the person shares it.</summary>
    public static SharedGames Shared(
        PlaytimeStats stats, IReadOnlyList<LibraryGame> library, Sharing sharing,
        IReadOnlyList<string>? chosen = null)
    {
        ArgumentNullException.ThrowIfNull(stats);
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(sharing);
        var played = new Dictionary<string, GamePlaytime>(StringComparer.Ordinal);
        foreach (var entry in stats.Games)
            if (SocialJson.IsRobloxId(entry.UniverseId)) played.TryAdd(entry.UniverseId, entry);
        var inLibrary = library
            .Where(entry => entry.UniverseId is not null && SocialJson.IsRobloxId(entry.UniverseId))
            .Select(entry => entry.UniverseId)
            .ToHashSet(StringComparer.Ordinal);
        IReadOnlyList<FavoriteGame> favorites;
        // An empty choice shares no games; it never falls back to the library favourites.
        if (chosen is not null)
        {
            // The ten the person chose, in their order; a game they have since
            // uninstalled drops out, the rest move up.
            favorites = sharing.Favorites
                ? new ReadOnlyCollection<FavoriteGame>(chosen
                    .Where(inLibrary.Contains)
                    .Distinct(StringComparer.Ordinal)
                    .Take(MaxFavorites)
                    .Select(universe => new FavoriteGame(
                        universe,
                        sharing.Playtime ? Math.Clamp(played.TryGetValue(universe, out var time) ? time.TotalSeconds : 0, 0, MaxSeconds) : null)).ToList())
                : Array.Empty<FavoriteGame>();
            var chosenSeconds = sharing.Playtime
                ? Math.Clamp(stats.TotalSeconds, 0, MaxSeconds) : (long?)null;
            return new SharedGames(favorites, chosenSeconds);
        }
        favorites = sharing.Favorites
            ? new ReadOnlyCollection<FavoriteGame>(library
                .Where(entry => entry.Favorite && entry.UniverseId is not null && SocialJson.IsRobloxId(entry.UniverseId))
                .Select(entry => entry.UniverseId)
                .Distinct(StringComparer.Ordinal)
                .OrderByDescending(universe => played.TryGetValue(universe, out var time) ? time.TotalSeconds : 0L)
                .ThenByDescending(universe => played.TryGetValue(universe, out var time) ? time.LastPlayedAt : "", StringComparer.Ordinal)
                .ThenBy(universe => universe, StringComparer.Ordinal)
                .Take(MaxFavorites)
                .Select(universe => new FavoriteGame(
                    universe,
                    sharing.Playtime ? Math.Clamp(played.TryGetValue(universe, out var time) ? time.TotalSeconds : 0, 0, MaxSeconds) : null)).ToList())
            : Array.Empty<FavoriteGame>();
        var seconds = sharing.Playtime
            ? Math.Clamp(stats.TotalSeconds, 0, MaxSeconds) : (long?)null;
        return new SharedGames(favorites, seconds);
    }

    /// <summary>What flair is showing, as the service represents it: the equipped
    /// default by its stable id, the person's own workspace by its colours and
    /// name — or the scene it named, when there was any. Nothing when there is
    /// no workspace, or its colours are not valid.</summary>
    public static Flair? FlairOf(PackFacts? pack)
    {
        // Upper-casing makes colours that differ only in case compare equal, both against the
        // current flair and in the fingerprint.
        if (pack is null || !SocialJson.IsHexColor(pack.Accent) || !SocialJson.IsHexColor(pack.Base)) return null;
        var accent = pack.Accent.ToUpperInvariant();
        var baseColor = pack.Base.ToUpperInvariant();
        if (pack.BuiltIn) return new Flair(pack.Id, null, accent, baseColor);
        // An unknown scene or an unacceptable name is left out, but the rest of the flair still
        // stands.
        var scene = pack.Scene is not null && SocialJson.Scenes.Contains(pack.Scene) ? pack.Scene : null;
        return new Flair("custom", SocialJson.IsLine(pack.Name, 40) ? pack.Name : null, accent, baseColor, scene);
    }

    /// <summary>What the person's share of their activity calls for right now:
    /// the game while a session is open and the game is shared, otherwise just
    /// online — and nothing at all for someone who is hidden.</summary>
    public static PresenceBeat? Beat(Privacy privacy, CurrentActivity activity)
    {
        if (privacy is null || privacy.Visibility == "private") return null;
        // Only an open session with a valid id is shown; an ended one falls back to online.
        return privacy.ShowCurrentGame && activity.Session is { EndedAt: null } session
            && session.UniverseId is not null && SocialJson.IsRobloxId(session.UniverseId)
            ? new PresenceBeat("playing", new PresenceGame(session.UniverseId))
            : OnlineBeat;
    }

    private CurrentActivity ActivityNow()
    {
        // A failed read counts as no session, which NoteSessions treats as the open session
        // ending. Cancellation still propagates.
        try { return sources.Activity(); }
        catch (Exception anomaly) when (anomaly is not OperationCanceledException)
        { return new CurrentActivity(false, null); }
    }

    private static string? OpenId(CurrentActivity activity)
        => activity.Session is { EndedAt: null } session ? session.Id : null;

    private static string? EndedId(CurrentActivity activity)
        => activity.Session is { EndedAt: not null } session ? session.Id : null;

    /// <summary>Notices a session beginning or ending, and brings the next game
    /// share forward to shortly after it.</summary>
    private void NoteSessions(CurrentActivity activity, DateTimeOffset now)
    {
        var open = OpenId(activity);
        var ended = EndedId(activity);
        lock (gate)
        {
            // Changed means the open session started, ended or switched, or a newly ended id
            // appeared. Example: open "a" followed by ended "a" gives open null, which counts as
            // changed.
            var changed = openSession != open
                || (ended is not null && ended != endedSession);
            openSession = open;
            if (ended is not null) endedSession = ended;
            // This only ever brings the share forward; a share already due sooner stays as it is.
            if (changed && now + AfterSession < gamesDue) gamesDue = now + AfterSession;
        }
    }

    /// <summary>Keeps the server's view on the person: a beat whenever it
    /// changes, and again each minute while it lasts. What may be sent is
    /// bounded: at most three heartbeats in any 65-second window, so a restart
    /// or an anomaly cannot breach the remote beats-per-minute limit. A refusal
    /// is remembered for more than a minute, so the next minute does not repeat
    /// it.</summary>
    private Task PresenceAsync(ISyncClient client, CurrentActivity activity, DateTimeOffset now, CancellationToken cancellation)
    {
        var beat = Beat(client.Privacy, activity);
        lock (gate)
        {
            if (beat is null)
            {
                // Forgetting the last beat makes the first beat after becoming visible again go
                // out at once, as far as the window and quiet allow.
                lastBeat = null;
                return Task.CompletedTask;
            }
            if (!((lastBeat is null || beat != lastBeat || now - lastBeatAt >= HeartbeatInterval) && now >= quietUntil))
                return Task.CompletedTask;
            while (beats.Count > 0 && beats.Peek() <= now - BeatWindow) beats.Dequeue();
            // Example: changed beats sent at 0 s, 20 s and 40 s fill the window, so a fourth
            // change at 50 s is held until the 0 s beat ages out at 65 s.
            if (beats.Count >= BeatsPerWindow) return Task.CompletedTask;
            // The beat is recorded before the post. A failed post still counts toward the window
            // and restarts the heartbeat clock, so it is retried only when the beat changes or the
            // heartbeat falls due.
            beats.Enqueue(now);
            lastBeat = beat;
            lastBeatAt = now;
        }
        // The post runs outside the lock.
        return PostAsync(client, beat, now, cancellation);
    }

    private async Task PostAsync(ISyncClient client, PresenceBeat beat, DateTimeOffset now, CancellationToken cancellation)
    {
        // A 429 quiets beats for 65 s, which is longer than the heartbeat interval, so the next
        // heartbeat is skipped too. Other API errors are dropped, and anything else reaches the
        // caller.
        try { await client.PostPresenceAsync(beat, cancellation); }
        catch (EvnevanApiException anomaly) when (anomaly.Status == 429)
        {
            // Presence is not worth telling the user about; a refusal quiets
            // the beats for a full window.
            lock (gate) quietUntil = now + BeatWindow;
        }
        catch (EvnevanApiException) { }
    }

    private async Task GamesAsync(ISyncClient client, DateTimeOffset now, CancellationToken cancellation)
    {
        // Nothing is shared without the person's consent.
        var shares = Sharing.Of(client.Privacy);
        // Without consent nothing is fetched, and the tracked choice is left as it was.
        if (shares is null) return;
        bool due, saved;
        lock (gate)
        {
            if (shares != sharing)
            {
                // A notice is only due for a change to an earlier choice; the first choice seen
                // after a reset stays silent.
                sharingNews = sharing is not null;
                sharing = shares;
                gamesDue = now;
            }
            due = now >= gamesDue;
            // A pending save check is used up whether or not anything is shared.
            saved = saveCheck is { } at && now >= at;
            if (saved) saveCheck = null;
        }
        if (!due && !saved) return;
        // Any failure but cancellation retries the whole share in five minutes, including a flair
        // update that fails after a successful put. synced is left as it was.
        try
        {
            var facts = await sources.Workspace(cancellation);
            var flair = shares.Flair ? FlairOf(facts.EquippedPack) : null;
            var chosen = client.Pro ? client.ChosenGames : null;
            // Favourites are sorted, so only their set counts. With a choice, its order and the
            // whole library count, since an uninstall changes what is shared. Playtime is not part
            // of the key.
            var fingerprint = Fingerprint(facts.Library, flair, chosen);
            // A save check with nothing changed stops here, while a due share always goes through.
            lock (gate) if (!due && fingerprint == synced) return;
            await client.PutGamesAsync(Shared(sources.Playtime(now), facts.Library, shares, chosen), cancellation);
            // The flair is updated when it changed, unless flair is shared and
            // nothing is equipped.
            if ((!shares.Flair || facts.EquippedPack is not null) && flair != client.Flair)
                await client.UpdateFlairAsync(flair, cancellation);
            bool notify;
            lock (gate)
            {
                synced = fingerprint;
                gamesDue = now + GamesInterval;
                // The notice is only sent when the choice just put is still the current one, so it
                // never reports a superseded choice.
                notify = sharingNews && shares == sharing;
                if (notify) sharingNews = false;
            }
            if (notify) client.SharingChanged();
        }
        catch (Exception anomaly) when (anomaly is not OperationCanceledException)
        { lock (gate) gamesDue = now + GamesRetry; }
    }

    /// <summary>Everything that could be shared — the library, the flair and the
    /// person's own ten — as a key to compare without a network round trip.</summary>
    private static string Fingerprint(IReadOnlyList<LibraryGame> library, Flair? flair, IReadOnlyList<string>? chosen)
        => string.Join(",", library.Where(entry => entry.Favorite && entry.UniverseId is not null)
            .Select(entry => entry.UniverseId).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
           + "|" + JsonSerializer.Serialize(flair, SocialJson.Options)
           + "|" + (chosen is null ? "favorites"
               : string.Join(",", chosen) + "|" + string.Join(",", library.Select(entry => entry.UniverseId).Order(StringComparer.Ordinal)));

    /// <summary>Refreshes the person's own lists each minute while the window is
    /// visible; otherwise watches friends each minute when asked to. Nothing is
    /// sent when neither is the case.</summary>
    private async Task ListsAsync(ISyncClient client, DateTimeOffset now, CancellationToken cancellation)
    {
        bool open;
        // A failure counts as the window being hidden.
        try { open = sources.WindowVisible(); }
        catch (Exception anomaly) when (anomaly is not OperationCanceledException) { open = false; }
        bool watched;
        // A failure counts as not watching.
        try { watched = sources.WatchFriends?.Invoke() ?? false; }
        catch (Exception anomaly) when (anomaly is not OperationCanceledException) { watched = false; }
        lock (gate)
        {
            if (open)
            {
                if (now - listsAt < ListsInterval) return;
                listsAt = now;
            }
            else if (!watched || now - watchAt < ListsInterval) return;
            // This runs for a refresh too, so once the window is hidden, watching waits a minute
            // from the last refresh.
            watchAt = now;
        }
        try
        {
            // Errors are dropped; the time was already advanced, so the next try comes a minute
            // later.
            if (open) await client.RefreshListsAsync(cancellation);
            else await client.WatchFriendsAsync(cancellation);
        }
        catch (EvnevanApiException) { }
    }
}
