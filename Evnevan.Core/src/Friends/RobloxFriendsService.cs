/*
 * Tracks the active Roblox account's friends list, their names and headshots, their presence and
 * marks, and keeps the list and people in a JSON file under the data root. A background loop,
 * started only when the options ask for it and give an API, runs StepAsync while the window is
 * visible and then waits for the tick or a Wake; Refresh runs the same step forced. Steps are
 * serialised by the refreshing semaphore: each relists and renames when stale, then fetches
 * presence and possibly marks. Announce raises Changed only when the serialised List answer
 * differs from the last one announced. Shared fields are replaced under gate and read there by
 * List.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Evnevan.Core.Avatar;
using Evnevan.Core.Games;

namespace Evnevan.Core.Friends;

/// <summary>
/// The active account's Roblox friends, with their names, headshots (kept in the public folder)
/// and where they are. While the window shows, presence is looked at every tick and the list
/// itself every few minutes; what was learned is kept under the data root for the next start.
/// </summary>
public sealed class RobloxFriendsService : IDisposable
{
    public const string FileName = "roblox-friends.json";
    public const string FolderName = "friends";
    /// <summary>
    /// Keep refuses any downloaded headshot larger than 1 MiB.
    /// </summary>
    public const int MaxHeadshotBytes = 1024 * 1024;

    /// <summary>How old a friends list or a person's name and picture may grow before they are asked again.</summary>
    public static readonly TimeSpan ListEvery = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan PeopleEvery = TimeSpan.FromHours(24);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly RobloxFriendsOptions options;
    private readonly GamesClock clock;
    private readonly string path;
    private readonly string folder;
    private readonly object gate = new();
    /// <summary>
    /// Lets only one step run at a time, whether from the loop or from Refresh.
    /// </summary>
    private readonly SemaphoreSlim refreshing = new(1, 1);
    /// <summary>
    /// Its maximum is one, so releasing while the count is already one would throw
    /// SemaphoreFullException; Wake checks the count under gate first.
    /// </summary>
    private readonly SemaphoreSlim wake = new(0, 1);
    private readonly CancellationTokenSource stop;
    private RobloxFriendsState state;
    /// <summary>
    /// presence and marks are replaced wholesale under gate, never changed in place.
    /// </summary>
    private Dictionary<string, FriendPresence> presence = new(StringComparer.Ordinal);
    private Dictionary<string, EvnevanMark> marks = new(StringComparer.Ordinal);
    private string? presenceAt;
    private string? error;
    /// <summary>
    /// Starts true so the first step asks for marks.
    /// </summary>
    private bool marksDue = true;
    /// <summary>
    /// The JSON of the last list passed to Changed, used to drop repeats.
    /// </summary>
    private string? shown;

    public RobloxFriendsService(RobloxFriendsOptions options)
    {
        this.options = options ?? throw new ArgumentNullException(nameof(options));
        clock = options.Clock ?? GamesClock.Real;
        path = Path.Combine(Path.GetFullPath(options.DataRoot), FileName);
        folder = Path.Combine(Path.GetFullPath(options.PublicRoot), FolderName);
        // The saved state is loaded before the loop can start.
        state = Load();
        // Linked to the host's lifetime, so either that or Dispose stops the loop.
        stop = CancellationTokenSource.CreateLinkedTokenSource(options.Lifetime);
        if (options.Loop && options.Api is not null)
        {
            _ = Task.Run(() => RunAsync(stop.Token));
        }
    }

    /// <summary>Raised with the new list whenever what <see cref="List"/> answers changes.</summary>
    public event Action<RobloxFriendsList>? Changed;

    /// <summary>The active account's friends as last learned; an empty list signed out.</summary>
    public RobloxFriendsList List()
    {
        string? active = options.ActiveAccount();
        lock (gate)
        {
            if (active is null)
            {
                // Signed out, the answer is an empty list for an empty account id.
                return RobloxFriendsList.Empty("");
            }

            var listed = state.Accounts.FirstOrDefault(account => account.UserId == active);
            var people = state.People.ToDictionary(person => person.UserId, StringComparer.Ordinal);
            // A friend id with no person record is left out. A friend with no presence shows as
            // Offline, and one with no mark as None.
            var friends = (listed?.FriendIds ?? [])
                .Select(id => people.TryGetValue(id, out var person) ? person : null).OfType<FriendRecord>()
                .Select(person => new RobloxFriend(person.UserId, person.Username, person.DisplayName, person.HeadshotUrl,
                    presence.GetValueOrDefault(person.UserId) ?? FriendPresence.Offline,
                    marks.GetValueOrDefault(person.UserId) ?? EvnevanMark.None))
                .ToList();
            // The fifth argument is true only while this account has no list yet, no error is
            // recorded, and an API exists to fetch one.
            return new RobloxFriendsList(active, friends, listed?.ListedAt.ToString("O"), presenceAt,
                listed is null && error is null && options.Api is not null, error);
        }
    }

    /// <summary>Asks Roblox again now: the list, names, pictures, presence and marks.</summary>
    public async Task<RobloxFriendsList> Refresh()
    {
        // StepAsync returns at once with no API or account, and List then answers whatever is
        // known.
        await StepAsync(force: true, stop.Token);
        return List();
    }

    /// <summary>The accounts changed: look now rather than at the next tick.</summary>
    public void Wake()
    {
        lock (gate)
        {
            // The check under gate keeps Release within the semaphore's maximum of one.
            if (wake.CurrentCount == 0) wake.Release();
        }
    }

    /// <summary>The Evnevan sign-in changed: the marks are asked again.</summary>
    public void MarksDue()
    {
        lock (gate) marksDue = true;
        Wake();
    }

    public void Dispose()
    {
        stop.Cancel();
        stop.Dispose();
    }

    private async Task RunAsync(CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                // A hidden window skips the step but still waits, so visibility is checked again
                // after each tick or wake.
                if (options.WindowVisible()) await StepAsync(force: false, cancellation);
                // A timeout returns false rather than throwing, so the loop simply goes round.
                await wake.WaitAsync(options.Tick, cancellation);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (ObjectDisposedException)
            {
                // Dispose disposes the token source the loop waits on, which can surface here as
                // ObjectDisposedException.
                return;
            }
        }
    }

    /// <summary>One look: the list when stale (or forced), then presence and marks. Failures land in the list's Error.</summary>
    private async Task StepAsync(bool force, CancellationToken cancellation)
    {
        // With no API or no account nothing is asked and nothing is announced.
        if (options.Api is not { } api || options.ActiveAccount() is not { } active)
        {
            return;
        }

        // Refresh waits here for a step the loop already started.
        await refreshing.WaitAsync(cancellation);
        try
        {
            var now = clock.UtcNow;
            FriendsOfAccount? listed;
            lock (gate) listed = state.Accounts.FirstOrDefault(account => account.UserId == active);
            // The list is fetched again when forced, unknown, or at least ListEvery old: listed
            // four minutes ago, only presence runs; five minutes ago, the list is fetched too.
            if (force || listed is null || now - listed.ListedAt >= ListEvery)
            {
                listed = new FriendsOfAccount(active, await api.FriendIdsAsync(active, cancellation), now);
                var people = await PeopleAsync(api, listed.FriendIds, force, now, cancellation);
                var known = options.KnownAccounts?.Invoke() ?? [];
                lock (gate)
                {
                    // Other accounts are kept only while KnownAccounts still returns them; when it
                    // is null, only the active account's fresh list remains, appended last.
                    var accounts = state.Accounts.Where(account => account.UserId != active && known.Contains(account.UserId)).Append(listed).ToList();
                    var wanted = accounts.SelectMany(account => account.FriendIds).ToHashSet(StringComparer.Ordinal);
                    // People are pruned to those some kept account lists, and the file is
                    // rewritten under gate.
                    state = new RobloxFriendsState(accounts, people.Values.Where(person => wanted.Contains(person.UserId)).ToList());
                    Save(state);
                }
            }

            // Presence is asked for the list just fetched, or for the stored one when it was fresh
            // enough.
            var found = await api.PresenceAsync(listed.FriendIds, cancellation);
            bool askMarks;
            lock (gate) askMarks = marksDue || force;
            // Marks are fetched only when due or forced and a mark source is given, keyed by
            // Roblox user id.
            var newMarks = askMarks && options.EvnevanMarks is { } ask
                ? (await ask(active, listed.FriendIds, cancellation)).ToDictionary(mark => mark.RobloxUserId, EvnevanMark.Of, StringComparer.Ordinal)
                : null;
            lock (gate)
            {
                presence = new Dictionary<string, FriendPresence>(found, StringComparer.Ordinal);
                presenceAt = clock.UtcNow.ToString("O");
                // marksDue is reset even when no mark source exists, and marks then keep their old
                // value.
                if (askMarks) marksDue = false;
                if (newMarks is not null) marks = newMarks;
                // A fully successful step clears any earlier error.
                error = null;
            }
        }
        catch (RobloxApiException failure)
        {
            // A RobloxApiException leaves the previous list, presence and marks in place and
            // records its message as the error.
            lock (gate) error = failure.Message;
        }
        finally
        {
            refreshing.Release();
        }

        // Runs after the semaphore is released and after a recorded failure too, so an error
        // change is announced.
        Announce();
    }

    /// <summary>Names and headshots for the friends, asked again only when unknown or a day old.</summary>
    private async Task<Dictionary<string, FriendRecord>> PeopleAsync(RobloxFriendsApi api, IReadOnlyList<string> ids,
        bool force, DateTimeOffset now, CancellationToken cancellation)
    {
        Dictionary<string, FriendRecord> people;
        lock (gate) people = state.People.ToDictionary(person => person.UserId, StringComparer.Ordinal);
        // An id is asked again when forced, unknown, never checked, or checked at least
        // PeopleEvery ago: checked 23 hours ago it stays, at 24 hours it is asked again.
        var stale = ids.Where(id => force || !people.TryGetValue(id, out var person) || person.CheckedAt is not { } at || now - at >= PeopleEvery).ToList();
        if (stale.Count == 0) return people;
        var names = await api.NamesAsync(stale, cancellation);
        var pictures = await api.HeadshotsAsync(stale, cancellation);
        foreach (var id in stale)
        {
            // An id that got no name keeps its old record, or stays absent if it had none.
            if (!names.TryGetValue(id, out var user)) continue;
            // The old headshot address stays unless a new picture is stored.
            var headshot = people.TryGetValue(id, out var old) ? old.HeadshotUrl : "";
            if (pictures.TryGetValue(id, out var picture) && picture.ImageUrl is { } url && options.DownloadHeadshot is { } download)
            {
                // A null from Keep, for a picture too large or not PNG, keeps the old address.
                headshot = Keep(id, await download(url, cancellation)) ?? headshot;
            }
            people[id] = new FriendRecord(id, user.Username, user.DisplayName, headshot, now);
        }
        return people;
    }

    /// <summary>Writes a PNG headshot into the public folder and answers its address there.</summary>
    private string? Keep(string id, byte[] png)
    {
        // Only a PNG, as ImageCache.Detect reports it, within the size limit is stored.
        if (png.Length > MaxHeadshotBytes || ImageCache.Detect(png) != ImageFormat.Png) return null;
        // The name is the id, a dash and the first eight hex digits of the picture's SHA-256. The
        // same picture maps to the same file and is not written again, while a changed picture
        // gets a new name.
        var name = id + "-" + Convert.ToHexStringLower(SHA256.HashData(png))[..8] + ".png";
        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, name);
        if (!File.Exists(target))
        {
            // Writing to a uniquely named temporary file and then moving it means the target name
            // only ever appears with its full content.
            var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temporary, png);
            File.Move(temporary, target, overwrite: true);
        }
        // The address is CacheBaseUrl followed directly by the folder and file name.
        return options.CacheBaseUrl + FolderName + "/" + name;
    }

    private void Announce()
    {
        var list = List();
        // Changes are detected by comparing the serialised list with the last one announced.
        var text = JsonSerializer.Serialize(list, Json);
        lock (gate)
        {
            if (text == shown) return;
            shown = text;
        }
        // Raised outside gate, after shown is updated.
        Changed?.Invoke(list);
    }

    private RobloxFriendsState Load()
    {
        try
        {
            // A missing or unreadable file gives the empty state. So does a file where any account
            // or person fails the checks: one bad entry rejects the whole file.
            var read = JsonSerializer.Deserialize<RobloxFriendsState>(File.ReadAllBytes(path), Json);
            return read is { Accounts: not null, People: not null }
                && read.Accounts.All(account => account is not null && AvatarRules.IsUserId(account.UserId) && account.FriendIds is not null && account.FriendIds.All(AvatarRules.IsUserId))
                && read.People.All(person => person is not null && AvatarRules.IsUserId(person.UserId) && person.Username is not null && person.DisplayName is not null && person.HeadshotUrl is not null)
                ? read : RobloxFriendsState.Empty;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or JsonException)
        {
            return RobloxFriendsState.Empty;
        }
    }

    private void Save(RobloxFriendsState value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The state is written to a unique temporary file and then moved over the target, so the
        // file is always a complete write.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(value, Json));
        File.Move(temporary, path, overwrite: true);
    }
}
