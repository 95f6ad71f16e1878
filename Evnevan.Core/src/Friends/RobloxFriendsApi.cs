using System.Collections.Frozen;
using System.Text.Json;
using Evnevan.Core.Avatar;
using Evnevan.Core.Games;

namespace Evnevan.Core.Friends;

/// <summary>
/// The Roblox endpoints that answer who a user's friends are, who is online and where, and what they are
/// called and look like. All of them are public; none wants the cookie. Names and presences are text from
/// an account a stranger wrote. Evnevan puts them on screen and never runs them.
/// </summary>
public sealed class RobloxFriendsApi : IDisposable
{
    /// <summary>Past this much is not a friends list anyone asked for.</summary>
    public const int MaxFriends = 2000;
    /// <summary>Roblox's own limits, per call: 50 presences, 100 names, 100 pictures.</summary>
    public const int PresenceBatch = 50;
    public const int NamesBatch = 100;
    public const int HeadshotsBatch = 100;
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes.
    /// </summary>
    public const int MaxJsonBytes = 1 << 20;
    /// <summary>The one headshot size Evnevan asks for: 75 by 75.</summary>
    public const string HeadshotSize = "75x75";
    /// <summary>Up to a quarter of the wait after a 429 is free; nobody hammers a limit in step.</summary>
    public const double Jitter = 0.25;

    public const string FriendsHost = "friends.roblox.com";
    public const string PresenceHost = "presence.roblox.com";
    public const string UsersHost = "users.roblox.com";
    public const string ThumbnailsHost = "thumbnails.roblox.com";

    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan Spacing = TimeSpan.FromMilliseconds(250);
    public static readonly IReadOnlyList<TimeSpan> Backoff = [TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60)];

    /// <summary>The states Roblox reports for a picture; any other reads as an error.</summary>
    private static readonly FrozenSet<string> PictureStates = FrozenSet.ToFrozenSet(["Error", "Completed", "InReview", "Pending", "Blocked", "TemporarilyUnavailable"], StringComparer.Ordinal);
    /// <summary>
    /// An answer nested deeper than 16 levels fails to parse and is reported as unreadable.
    /// </summary>
    private static readonly JsonDocumentOptions JsonOptions = new() { MaxDepth = 16 };

    /// <summary>
    /// Each Roblox host gets its own wait and its own gate. Searching a name must not sit behind a batch
    /// of pictures, and a call that waits must not hold up everything else.
    /// </summary>
    private sealed class HostTurn
    {
        public readonly SemaphoreSlim Gate = new(1, 1);
        public DateTimeOffset Next = DateTimeOffset.MinValue;
    }

    private readonly HttpClient client;
    private readonly string userAgent;
    private readonly GamesClock clock;
    private readonly Func<double> random;
    private readonly TimeSpan timeout;
    private readonly FrozenDictionary<string, HostTurn> turns;

    public RobloxFriendsApi(HttpMessageHandler handler, string version, GamesClock? clock = null,
        Func<double>? random = null, TimeSpan? timeout = null)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // Only plain letters, digits and a little punctuation make a user agent token.
        if (version is null || version.Length is 0 or > 40 || !char.IsAsciiLetterOrDigit(version[0])
            || !version.All(static ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_'))
        {
            throw new ArgumentException("The version cannot be sent as a user agent.", nameof(version));
        }
        userAgent = "Evnevan/" + version;
        // HttpClient's own timeout is turned off. The deadline comes from SendAsync instead, so it
        // restarts on each attempt and never counts time spent at the gate or in backoff.
        client = new HttpClient(handler, disposeHandler: true) { Timeout = Timeout.InfiniteTimeSpan };
        this.clock = clock ?? GamesClock.Real;
        this.random = random ?? Random.Shared.NextDouble;
        this.timeout = timeout ?? DefaultTimeout;
        turns = new[] { FriendsHost, PresenceHost, UsersHost, ThumbnailsHost }.ToFrozenDictionary(
            static host => host, static _ => new HostTurn(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The production handler: no cookies, no redirects, 10-second deadline, pooled per host.</summary>
    public static RobloxFriendsApi CreateDefault(string version) => new(CreateHandler(), version);

    public static SocketsHttpHandler CreateHandler() => new()
    {
        UseCookies = false,
        AllowAutoRedirect = false,
        Credentials = null,
        DefaultProxyCredentials = null,
        PreAuthenticate = false,
        AutomaticDecompression = System.Net.DecompressionMethods.All,
        ConnectTimeout = DefaultTimeout,
        PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        MaxConnectionsPerServer = 4,
    };

    /// <summary>
    /// The friends Roblox lists for a user. A row without a readable id is skipped; the user itself and
    /// repeats are left out.
    /// </summary>
    public async Task<IReadOnlyList<string>> FriendIdsAsync(string userId, CancellationToken cancellation)
    {
        if (!AvatarRules.IsUserId(userId)) throw new ArgumentException("Invalid user id.", nameof(userId));
        // The id is checked before it is placed into the path.
        using var doc = Parse(await ApiAsync(HttpMethod.Get, new Uri($"https://{FriendsHost}/v1/users/{userId}/friends"), null, cancellation));
        var rows = Rows(doc, "data");
        // An oversized list is refused whole, not cut short.
        if (rows.GetArrayLength() > MaxFriends) throw Unexpected();
        var ids = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in rows.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty("id", out var idElement)) continue;
            // The comparison is on the raw number text. The user itself is left out even if Roblox
            // lists it.
            if (Id(idElement) is { } id && id != userId && seen.Add(id)) ids.Add(id);
        }
        return ids;
    }

    /// <summary>Presence, batched Roblox's way. A user id that drops out of the answer is simply gone.</summary>
    public async Task<IReadOnlyDictionary<string, FriendPresence>> PresenceAsync(IReadOnlyCollection<string> userIds, CancellationToken cancellation)
    {
        var found = new Dictionary<string, FriendPresence>(StringComparer.Ordinal);
        foreach (var batch in Batches(userIds, PresenceBatch))
        {
            // The ids go out as JSON numbers, not strings.
            var body = JsonSerializer.SerializeToUtf8Bytes(new { userIds = batch.Select(Number) });
            var answer = await ApiAsync(HttpMethod.Post, new Uri($"https://{PresenceHost}/v1/presence/users"), body, cancellation);
            // Rows for ids this batch did not ask for are dropped. TryAdd keeps the first row
            // Roblox sent for an id.
            var asked = batch.ToHashSet(StringComparer.Ordinal);
            using var doc = Parse(answer);
            foreach (var row in Rows(doc, "userPresences").EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty("userId", out var idElement)) continue;
                if (Id(idElement) is not { } id || !asked.Contains(id)) continue;
                if (ReadPresence(row) is { } presence) found.TryAdd(id, presence);
            }
        }
        return found;
    }

    /// <summary>Account and display names by user id. Unknown ids are just absent.</summary>
    public async Task<IReadOnlyDictionary<string, RobloxUser>> NamesAsync(IReadOnlyCollection<string> userIds, CancellationToken cancellation)
    {
        var found = new Dictionary<string, RobloxUser>(StringComparer.Ordinal);
        foreach (var batch in Batches(userIds, NamesBatch))
        {
            var body = JsonSerializer.SerializeToUtf8Bytes(new { userIds = batch.Select(Number), excludeBannedUsers = false });
            var answer = await ApiAsync(HttpMethod.Post, new Uri($"https://{UsersHost}/v1/users"), body, cancellation);
            var asked = batch.ToHashSet(StringComparer.Ordinal);
            using var doc = Parse(answer);
            foreach (var row in Rows(doc, "data").EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty("id", out var idElement)) continue;
                if (Id(idElement) is not { } id || !asked.Contains(id) || !row.TryGetProperty("name", out var nameElement)) continue;
                // A row whose account name breaks the name rule is dropped entirely, display name
                // included.
                if (Text(nameElement) is not { } name || !IsAccountName(name)) continue;
                // The display name may be empty or missing. Fall back to the account.
                string shown;
                if (row.TryGetProperty("displayName", out var shownElement) && Text(shownElement) is { } label)
                    shown = RobloxPublicApi.Clean(label);
                else
                    shown = "";
                // A display name that is empty after cleaning falls back to the account name.
                found.TryAdd(id, new RobloxUser(id, name, shown.Length > 0 ? shown : name));
            }
        }
        return found;
    }

    /// <summary>Headshot state at the one size Evnevan asks for.</summary>
    public async Task<IReadOnlyDictionary<string, UserPictureState>> HeadshotsAsync(IReadOnlyCollection<string> userIds, CancellationToken cancellation)
    {
        var found = new Dictionary<string, UserPictureState>(StringComparer.Ordinal);
        foreach (var batch in Batches(userIds, HeadshotsBatch))
        {
            var uri = new Uri($"https://{ThumbnailsHost}/v1/users/avatar-headshot"
                + "?userIds=" + string.Join(',', batch)
                + $"&size={HeadshotSize}&format=Png&isCircular=false");
            var answer = await ApiAsync(HttpMethod.Get, uri, null, cancellation);
            var asked = batch.ToHashSet(StringComparer.Ordinal);
            using var doc = Parse(answer);
            foreach (var row in Rows(doc, "data").EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty("targetId", out var idElement)) continue;
                if (Id(idElement) is not { } id || !asked.Contains(id)) continue;
                found.TryAdd(id, ReadPicture(row));
            }
        }
        return found;
    }

    /// <summary>
    /// Roblox's number for who is online. An answer Evnevan does not know about parses as nothing, which
    /// is the same as nobody found for that account.
    /// </summary>
    private static FriendPresence? ReadPresence(JsonElement row)
    {
        if (!row.TryGetProperty("userPresenceType", out var typeElement) || typeElement.ValueKind != JsonValueKind.Number)
            return null;
        if (!typeElement.TryGetInt32(out var type))
            return null;
        // Both 0 and 4 read as offline. Any other number gives no presence at all.
        string? serverState = type switch
        {
            0 or 4 => "offline", 1 => "online", 2 => "in_game", 3 => "in_studio", _ => null,
        };
        if (serverState is null) return null;
        if (serverState != "in_game") return new FriendPresence(serverState, null, null);
        // The experience and the place to join. Without either there is nothing to join, so only the
        // state is kept.
        var universe = row.TryGetProperty("universeId", out var universeElement) ? GameId(universeElement) : null;
        var place = row.TryGetProperty("rootPlaceId", out var rootElement) ? GameId(rootElement) : null;
        var current = row.TryGetProperty("placeId", out var placeElement) ? GameId(placeElement) : null;
        // The root place is preferred; the current place is used only when no root place is given.
        place ??= current;
        // GameId only checks the number as an experience id. The place also has to pass the
        // place-id rule before it is offered for joining.
        if (universe is null || place is null || !GameIds.IsPlaceId(place)) return new FriendPresence(serverState, null, null);
        return new FriendPresence(serverState, place, universe);
    }

    private static UserPictureState ReadPicture(JsonElement row)
    {
        // An unlisted state, and a Completed row whose URL fails the picture check, both become
        // Error with no URL.
        const string unknown = "Error";
        var state = row.TryGetProperty("state", out var stateElement) && Text(stateElement) is { } value && PictureStates.Contains(value)
            ? value : unknown;
        if (state != "Completed") return new UserPictureState(state, null);
        var url = row.TryGetProperty("imageUrl", out var urlElement) ? Text(urlElement) : null;
        return RobloxAvatarApi.IsPictureUrl(url, out _) ? new UserPictureState(state, url) : new UserPictureState(unknown, null);
    }

    private static IEnumerable<string[]> Batches(IReadOnlyCollection<string> userIds, int size)
    {
        ArgumentNullException.ThrowIfNull(userIds);
        var unique = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in userIds)
        {
            // Nineteen digits is the most a long can hold. NumberStyles.None rejects signs, spaces
            // and separators. Together they make sure Number never throws, and that the joined ids
            // in a query string need no escaping.
            if (!AvatarRules.IsUserId(id) || id.Length > 19 || !long.TryParse(id, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out _))
                throw new ArgumentException("Invalid user id.", nameof(userIds));
            if (seen.Add(id)) unique.Add(id);
        }
        // This is not an iterator, so every id is checked before the first request goes out.
        // Repeats keep the position of their first appearance. An empty collection sends nothing
        // and gives an empty result.
        return unique.Chunk(size);
    }

    private static long Number(string id) => long.Parse(id, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Every outgoing call spends a turn on its host, so the wait and the backoff apply to all of them.
    /// A 429 keeps its place in line; anything else that comes back lets the next call through.
    /// </summary>
    private async Task<byte[]> ApiAsync(HttpMethod method, Uri uri, byte[]? content, CancellationToken cancellation)
    {
        // Only the four hosts above have turns. Every URI built in this class uses one of them.
        var turn = turns[uri.Host];
        // The gate is held through every wait and backoff, so calls to the same host queue behind
        // a limited call. Other hosts have their own gates and are not held up.
        await turn.Gate.WaitAsync(cancellation);
        try
        {
            // A call sends at most Backoff.Count + 1 times, which is four. A 429 on the last send
            // throws instead of waiting again.
            for (var attempt = 0; ; attempt++)
            {
                var wait = turn.Next - clock.UtcNow;
                if (wait > TimeSpan.Zero) await clock.Delay(wait, cancellation);
                // Next is set before the send, so the 250 ms spacing counts from when this request
                // started, not from when it finished.
                turn.Next = clock.UtcNow + Spacing;
                var (limited, body) = await SendAsync(method, uri, content, cancellation);
                if (!limited) return body!;
                if (attempt == Backoff.Count)
                    throw new RobloxApiException(RobloxPublicApi.LimitedMessage);
                var backoff = Backoff[attempt];
                // Each backoff waits between its base and a quarter more. The base is 10s for the
                // first 429, then 30s, then 60s. A jitter draw of 0.4 on the 30s step gives 30 +
                // 30 × 0.25 × 0.4 = 33s. The clamp keeps a source outside 0..1 from shortening or
                // stretching that range.
                await clock.Delay(backoff + backoff * (Jitter * Math.Clamp(random(), 0d, 1d)), cancellation);
            }
        }
        finally
        {
            turn.Gate.Release();
        }
    }

    /// <summary>One answer a caller can act on. A 429 is the only thing retried.</summary>
    private async Task<(bool Limited, byte[]? Body)> SendAsync(HttpMethod method, Uri uri, byte[]? content, CancellationToken cancellation)
    {
        // The deadline covers both the headers and the streamed body, since ReadAsync reads with
        // the same token.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(timeout);
        try
        {
            using var request = new HttpRequestMessage(method, uri);
            request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
            request.Headers.TryAddWithoutValidation("Accept", "application/json");
            if (content is not null)
            {
                request.Content = new ByteArrayContent(content);
                request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            }
            // Only the headers are awaited here, so the body is streamed through ReadAsync's cap
            // rather than buffered whole first.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            if ((int)response.StatusCode is 429) return (true, null);
            // Anything that is not a clean answer is nothing to report, not text to show: a redirect is
            // not blindly followed, and an error page is not JSON to parse.
            if ((int)response.StatusCode is not 200 || response.Content.Headers.ContentLength > MaxJsonBytes) throw Unexpected();
            return (false, await ReadAsync(response.Content, deadline.Token) ?? throw Unexpected());
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new RobloxApiException(RobloxPublicApi.TimeoutMessage);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        {
            throw new RobloxApiException(RobloxPublicApi.UnreachableMessage);
        }
    }

    /// <summary>Reads what Roblox actually sent, counted as it arrives, so no Content-Length is trusted.</summary>
    private static async Task<byte[]?> ReadAsync(HttpContent content, CancellationToken cancellation)
    {
        await using var stream = await content.ReadAsStreamAsync(cancellation);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        while (true)
        {
            var read = await stream.ReadAsync(chunk, cancellation);
            if (read is 0) break;
            // A body of exactly MaxJsonBytes (1,048,576) is accepted; one byte more is refused.
            if (buffer.Length + read > MaxJsonBytes) return null;
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    private static JsonDocument Parse(byte[] body)
    {
        try
        {
            return JsonDocument.Parse(body, JsonOptions);
        }
        catch (System.Text.Json.JsonException)
        {
            throw Unexpected();
        }
    }

    private static JsonElement Rows(JsonDocument doc, string name) =>
        doc.RootElement.ValueKind is JsonValueKind.Object
            && doc.RootElement.TryGetProperty(name, out var rows)
            && rows.ValueKind is JsonValueKind.Array
            ? rows : throw Unexpected();

    /// <summary>A user id is compared whole. A non-numeric id or an overflowing one is no account.</summary>
    private static string? Id(JsonElement element) =>
        element.ValueKind is JsonValueKind.Number && AvatarRules.IsUserId(element.GetRawText())
            ? element.GetRawText() : null;

    /// <summary>An experience id is compared whole. An overflowing one is no experience.</summary>
    private static string? GameId(JsonElement element) =>
        element.ValueKind is JsonValueKind.Number && GameIds.IsUniverseId(element.GetRawText())
            ? element.GetRawText() : null;

    /// <summary>An absent name is not a name; a number where text belongs is not either.</summary>
    private static string? Text(JsonElement element)
    {
        if (element.ValueKind is not JsonValueKind.String) return null;
        try
        {
            return element.GetString();
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// What a friend can be found by: 1-32 characters of letters, digits and underscores, nothing else.
    /// </summary>
    private static bool IsAccountName(string name) =>
        name.Length >= 1 && name.Length <= 32 && name.All(static ch => char.IsAsciiLetterOrDigit(ch) || ch is '_');

    /// <summary>Carries nothing from the answer it failed to read.</summary>
    private static RobloxApiException Unexpected() => new(RobloxPublicApi.UnreadableMessage);

    public void Dispose()
    {
        client.Dispose();
        foreach (var turn in turns.Values) turn.Gate.Dispose();
    }
}
