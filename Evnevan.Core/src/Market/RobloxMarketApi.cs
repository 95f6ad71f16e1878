using System.Collections.Frozen;
using System.Globalization;
using System.Net;
using Evnevan.Core.Games;

namespace Evnevan.Core.Market;

/// <summary>Read-only HTTPS access to Roblox's public marketplace and art services. Each lane runs one
/// request at a time, within a rate window and a spacing between calls, and a 429 holds the lane
/// for its Retry-After.</summary>
public sealed class RobloxMarketApi : IDisposable
{
    public const int MaxJsonBytes = 1 * 1024 * 1024;
    public const int MaxImageBytes = 4 * 1024 * 1024;
    public const int MaxRedirects = 3;
    public const int MaxBatch = 50;
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan DefaultRetryAfter = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan MaxRetryAfter = TimeSpan.FromMinutes(2);

    public const string SearchLimitedMessage =
        "Roblox allows only a few searches a minute. Try again in {0}.";
    public const string DetailsLimitedMessage =
        "Roblox allows only a few item lookups a minute. Try again in {0}.";
    public const string GroupLimitedMessage =
        "Roblox allows only a few group lookups a minute. Try again in {0}.";
    public const string BusyMessage =
        "Roblox is limiting requests right now. Try again in {0}.";

    private static readonly FrozenSet<string> ImageHosts = new[]
    {
        "tr.rbxcdn.com", "t0.rbxcdn.com", "t1.rbxcdn.com", "t2.rbxcdn.com", "t3.rbxcdn.com",
        "t4.rbxcdn.com", "t5.rbxcdn.com", "t6.rbxcdn.com", "t7.rbxcdn.com"
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    private sealed class Lane(
        string host, int limit, TimeSpan window, TimeSpan spacing, string message)
    {
        public readonly FrozenSet<string> Hosts = new[] { host }
            .ToFrozenSet(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only one request per lane runs at a time. The wait happens while this is held, so queued
        /// callers see the start it records.
        /// </summary>
        public readonly SemaphoreSlim Gate = new(1, 1);
        private readonly Queue<DateTimeOffset> starts = new();
        private DateTimeOffset last = DateTimeOffset.MinValue;
        private DateTimeOffset held = DateTimeOffset.MinValue;

        public TimeSpan WaitFor(DateTimeOffset now)
        {
            // Starts that have left the window no longer count against the limit.
            while (starts.Count > 0 && starts.Peek() + window <= now) starts.Dequeue();
            // The wait ends at the latest of three times: the 429 hold, the oldest start plus the
            // window when the lane is full, and the last start plus the spacing. With 10 of 10
            // search starts and the oldest 20 s old, the wait is 40 s.
            var until = held;
            if (starts.Count >= limit && starts.Peek() + window > until)
                until = starts.Peek() + window;
            if (last != DateTimeOffset.MinValue && last + spacing > until)
                until = last + spacing;
            return until > now ? until - now : TimeSpan.Zero;
        }

        public void Started(DateTimeOffset now)
        {
            last = now;
            // Lanes with no count keep no starts, so their queue stays empty and only the spacing
            // and any hold apply.
            if (limit != int.MaxValue) starts.Enqueue(now);
        }

        public void Hold(DateTimeOffset until)
        {
            // A hold only ever moves later, so a shorter Retry-After never cuts an existing one
            // short.
            if (until > held) held = until;
        }

        public MarketLimitException Limited(TimeSpan wait) => new(
            string.Format(CultureInfo.InvariantCulture, message, Wait(wait)), wait);
    }

    private readonly HttpClient client;
    private readonly string userAgent;
    private readonly GamesClock clock;
    private readonly TimeSpan timeout;

    /// <summary>
    /// Search and Details share catalog.roblox.com but count separately, each with its own gate and
    /// window.
    /// </summary>
    private readonly FrozenDictionary<MarketLane, Lane> lanes = new Dictionary<MarketLane, Lane>
    {
        // Search 10/min, details 9/min, group 6/min, with 1 s between calls. Thumbnails and games
        // have no count, only the spacing holds them back.
        [MarketLane.Search] = new("catalog.roblox.com", 10, TimeSpan.FromMinutes(1), TimeSpan.FromSeconds(1), SearchLimitedMessage),
        [MarketLane.Details] = new("catalog.roblox.com", 9, TimeSpan.FromMinutes(1), TimeSpan.FromSeconds(1), DetailsLimitedMessage),
        [MarketLane.Group] = new("groups.roblox.com", 6, TimeSpan.FromMinutes(1), TimeSpan.FromSeconds(1), GroupLimitedMessage),
        [MarketLane.Thumbnails] = new("thumbnails.roblox.com", int.MaxValue, TimeSpan.FromSeconds(1), TimeSpan.FromMilliseconds(250), BusyMessage),
        [MarketLane.Games] = new("games.roblox.com", int.MaxValue, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1), BusyMessage)
    }.ToFrozenDictionary();

    // At most four image downloads in flight, so one list does not hammer the CDN.
    private readonly SemaphoreSlim downloads = new(4, 4);

    /// <summary>[clock] and [timeout] are test seams; a null clock reads the real one.</summary>
    public RobloxMarketApi(HttpMessageHandler handler, string version,
        GamesClock? clock = null, TimeSpan? timeout = null)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // The version must be 1 to 40 characters, start with a letter or digit, and contain only
        // letters, digits, '-', '.' and '_'. This is required because the header is later added
        // without validation.
        if (version is not { Length: > 0 and <= 40 }
            || !char.IsAsciiLetterOrDigit(version[0])
            || !version.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_'))
            throw new ArgumentException("The version cannot be sent as a user agent.", nameof(version));
        userAgent = "Evnevan/" + version;
        // The client's own timeout is off because SendAsync's linked token bounds the whole
        // exchange, body included. The client owns the handler and disposes it.
        client = new HttpClient(handler, disposeHandler: true)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        this.clock = clock ?? GamesClock.Real;
        this.timeout = timeout ?? DefaultTimeout;
    }

    /// <summary>The app's own bounded public-Roblox-only client.</summary>
    public static RobloxMarketApi CreateDefault(string version)
        => new(RobloxPublicApi.CreateHandler(), version);

    /// <summary>One page of catalogue items and the cursor for the next.</summary>
    public async Task<(IReadOnlyList<MarketItem> Items, string Cursor)> SearchAsync(
        MarketQuery query, TimeSpan maxWait, CancellationToken cancellation)
    {
        // Here a 404 or 400 is an error, unlike details and group, where it means nothing at that
        // id.
        var bytes = await GetAsync(MarketLane.Search, MarketRules.SearchUri(query),
            maxWait, cancellation) ?? throw new RobloxApiException(MarketJson.UnreadableMessage);
        return MarketJson.Search(bytes);
    }

    /// <summary>The full catalogue details page, or null when Roblox has nothing at that id.</summary>
    public async Task<MarketItemDetails?> DetailsAsync(string itemType, string id, TimeSpan maxWait,
        CancellationToken cancellation)
    {
        if (itemType is not ("Asset" or "Bundle") || !MarketRules.IsId(id))
            throw new ArgumentException(MarketRules.ItemMessage);
        var uri = new Uri($"https://catalog.roblox.com/v1/catalog/items/{id}/details?itemType={itemType}");
        var bytes = await GetAsync(MarketLane.Details, uri, maxWait, cancellation);
        return bytes is null ? null : MarketJson.Details(bytes, itemType, id);
    }

    /// <summary>The public group summary, or null when Roblox has nothing at that id.</summary>
    public async Task<GroupInfo?> GroupAsync(string groupId, TimeSpan maxWait, CancellationToken cancellation)
    {
        if (!MarketRules.IsId(groupId)) throw new ArgumentException("Invalid group id.", nameof(groupId));
        var bytes = await GetAsync(MarketLane.Group,
            new Uri("https://groups.roblox.com/v1/groups/" + groupId), maxWait, cancellation);
        return bytes is null ? null : MarketJson.Group(bytes, groupId);
    }

    /// <summary>Roblox's own art URLs for these ids (up to 50 a request): never a guess. Ids with no
    /// answer are simply absent from the result.</summary>
    public async Task<IReadOnlyDictionary<string, ArtStatus>> ThumbnailsAsync(
        string kind, IReadOnlyList<string> ids, CancellationToken cancellation)
    {
        var found = new Dictionary<string, ArtStatus>(StringComparer.Ordinal);
        // Invalid ids are dropped and duplicates merged before batching, so 120 distinct ids make
        // requests of 50, 50 and 20. No valid ids means no request and an empty result.
        foreach (var batch in ids.Where(MarketRules.IsId).Distinct(StringComparer.Ordinal).Chunk(MaxBatch))
        {
            var joined = string.Join(',', batch);
            var uri = kind switch
            {
                "asset" => new Uri("https://thumbnails.roblox.com/v1/assets?assetIds=" + joined
                    + "&size=420x420&format=Png&isCircular=false"),
                "bundle" => new Uri("https://thumbnails.roblox.com/v1/bundles/thumbnails?bundleIds=" + joined
                    + "&size=420x420&format=Png&isCircular=false"),
                "group" => new Uri("https://thumbnails.roblox.com/v1/groups/icons?groupIds=" + joined
                    + "&size=150x150&format=Png&isCircular=false"),
                _ => throw new ArgumentException("Unknown thumbnail kind.", nameof(kind))
            };
            // An infinite wait means these calls sit out the spacing however long it is, but a 429
            // still throws.
            var bytes = await GetAsync(MarketLane.Thumbnails, uri, Timeout.InfiniteTimeSpan, cancellation)
                ?? throw new RobloxApiException(MarketJson.UnreadableMessage);
            // A key already found keeps its first status.
            foreach (var (key, status) in MarketJson.Thumbnails(bytes, batch.ToHashSet(StringComparer.Ordinal)))
                found.TryAdd(key, status);
        }
        return found;
    }

    /// <summary>Universe id (decimal string) to the game's own creator, fifty ids per request.
    /// Unknown ids are simply absent from the result.</summary>
    public async Task<IReadOnlyDictionary<string, MarketCreator>> CreatorsAsync(
        IReadOnlyList<string> universeIds, CancellationToken cancellation)
    {
        var found = new Dictionary<string, MarketCreator>(StringComparer.Ordinal);
        foreach (var batch in universeIds.Where(GameIds.IsUniverseId).Distinct(StringComparer.Ordinal).Chunk(MaxBatch))
        {
            var bytes = await GetAsync(MarketLane.Games,
                new Uri("https://games.roblox.com/v1/games?universeIds=" + string.Join(',', batch)),
                Timeout.InfiniteTimeSpan, cancellation)
                ?? throw new RobloxApiException(MarketJson.UnreadableMessage);
            foreach (var (key, creator) in MarketJson.Creators(bytes, batch.ToHashSet(StringComparer.Ordinal)))
                found.TryAdd(key, creator);
        }
        return found;
    }

    /// <summary>Roblox's own image bytes, bounded. [url] must be on one of Roblox's image hosts over https.</summary>
    public async Task<byte[]> DownloadImageAsync(string url, CancellationToken cancellation)
    {
        if (!RobloxPublicApi.TryImageUri(url, out var uri))
            throw new RobloxApiException(MarketJson.UnreadableMessage);
        // Downloads go through no lane. Only this four-slot gate bounds them, and a 429 here sets
        // no hold.
        await downloads.WaitAsync(cancellation);
        try
        {
            // Redirects are held to the same image hosts.
            var (status, bytes, _) = await SendAsync(uri, ImageHosts, MaxImageBytes,
                "image/png,image/webp,image/jpeg,image/*;q=0.8", cancellation);
            return status switch
            {
                200 => bytes,
                429 => throw new RobloxApiException(
                    RobloxPublicApi.LimitedMessage),
                _ => throw new RobloxApiException(MarketJson.UnreadableMessage)
            };
        }
        finally { downloads.Release(); }
    }

    public void Dispose()
    {
        client.Dispose();
        downloads.Dispose();
        foreach (var lane in lanes.Values) lane.Gate.Dispose();
    }

    /// <summary>A rounded-up wait in words.</summary>
    public static string Wait(TimeSpan wait)
    {
        // The wait is at least 1 s and rounded up, then shown in whole minutes rounded up from 60
        // s on. So 0.2 s reads "1 second", 59.5 s "1 minute" and 61 s "2 minutes".
        var seconds = Math.Max(1, (int)Math.Ceiling(wait.TotalSeconds));
        if (seconds < 60)
            return seconds == 1 ? "1 second" : seconds.ToString(CultureInfo.InvariantCulture) + " seconds";
        var minutes = (int)Math.Ceiling(seconds / 60.0);
        return minutes == 1 ? "1 minute" : minutes.ToString(CultureInfo.InvariantCulture) + " minutes";
    }

    /// <summary>Takes the lane's place, waits out its own window and spacing, and throws
    /// MarketLimitException when the wait is longer than it was prepared to do.</summary>
    private async Task<byte[]?> GetAsync(MarketLane kind, Uri uri, TimeSpan maxWait,
        CancellationToken cancellation)
    {
        var lane = lanes[kind];
        await lane.Gate.WaitAsync(cancellation);
        try
        {
            var wait = lane.WaitFor(clock.UtcNow);
            // An infinite maxWait accepts a wait of any length, and a zero maxWait refuses any
            // wait at all.
            if (wait > TimeSpan.Zero && maxWait != Timeout.InfiniteTimeSpan && wait > maxWait)
                throw lane.Limited(wait);
            // The delay runs inside the gate, so later callers on this lane queue behind it.
            if (wait > TimeSpan.Zero) await clock.Delay(wait, cancellation);
            // The place is taken now, not when the request ends, so a request that fails still counts.
            lane.Started(clock.UtcNow);
            var (status, bytes, retryAfter) = await SendAsync(uri, lane.Hosts, MaxJsonBytes,
                "application/json", cancellation);
            switch (status)
            {
                case 200: return bytes;
                // Both statuses mean Roblox has nothing at that id. Callers that need data turn
                // the null into an error.
                case (int)HttpStatusCode.NotFound or (int)HttpStatusCode.BadRequest: return null;
                case (int)HttpStatusCode.TooManyRequests:
                {
                    // A missing or non-seconds Retry-After holds 30 s, and anything longer is cut
                    // to 2 min, so a Retry-After of 300 s holds 2 min.
                    var hold = retryAfter ?? DefaultRetryAfter;
                    if (hold > MaxRetryAfter) hold = MaxRetryAfter;
                    // The hold is recorded before throwing, so every later call on the lane waits
                    // it out or is refused.
                    lane.Hold(clock.UtcNow + hold);
                    throw lane.Limited(hold);
                }
                default: throw new RobloxApiException(MarketJson.UnreadableMessage);
            }
        }
        finally { lane.Gate.Release(); }
    }

    /// <summary>One exchange, redirects followed by hand within the allowed hosts. The body is read
    /// in full under the cap before it is handed out, and a 429 comes back as a value with its
    /// Retry-After.</summary>
    private async Task<(int Status, byte[] Body, TimeSpan? RetryAfter)> SendAsync(
        Uri first, FrozenSet<string> hosts, int maxBytes, string accept,
        CancellationToken cancellation)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // One timeout covers every hop and the body read, not each request separately.
        linked.CancelAfter(timeout);
        var uri = first;
        // Hop 0 is the first request, so up to three redirects are followed. A fourth ends the
        // loop and throws.
        for (var hop = 0; hop <= MaxRedirects; hop++)
        {
            // This is checked on every hop, so a redirect cannot leave the allowed hosts, change
            // port or drop to plain http.
            if (!IsAllowed(uri, hosts))
                throw new RobloxApiException(MarketJson.UnreadableMessage);
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
            request.Headers.TryAddWithoutValidation("Accept", accept);
            // Reading only headers first lets a declared length over the cap be refused before any
            // body is read.
            using var response = await client.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, linked.Token);
            var code = (int)response.StatusCode;
            if (response.StatusCode is HttpStatusCode.Moved or HttpStatusCode.Redirect or HttpStatusCode.SeeOther
                or HttpStatusCode.RedirectKeepVerb)
            {
                if (response.Headers.Location is not { } location
                    || !Uri.TryCreate(uri, location, out var next))
                    throw new RobloxApiException(MarketJson.UnreadableMessage);
                uri = next;
                continue;
            }
            // The 429 body is never read; only its Retry-After matters.
            if (code == (int)HttpStatusCode.TooManyRequests)
                return (code, [], RetryAfterOf(response));
            // Without a declared length, ReadAsync's running cap still applies.
            if (response.Content.Headers.ContentLength is { } length && length > maxBytes)
                throw new RobloxApiException(MarketJson.UnreadableMessage);
            return (code, await ReadAsync(response.Content, maxBytes, linked.Token), null);
        }
        throw new RobloxApiException(MarketJson.UnreadableMessage);
    }

    // Only the seconds form is read; anything else is left to the default.
    private static TimeSpan? RetryAfterOf(HttpResponseMessage response)
        => response.Headers.RetryAfter?.Delta is { } delta && delta >= TimeSpan.Zero ? delta : null;

    /// <summary>Reads response content in full under the cap, without relying on the producer
    /// respecting it: an oversized answer is refused as soon as it passes the cap rather than
    /// read to the end.</summary>
    private static async Task<byte[]> ReadAsync(HttpContent content, int maxBytes,
        CancellationToken cancellation)
    {
        await using var stream = await content.ReadAsStreamAsync(cancellation);
        using var collected = new MemoryStream();
        var buffer = new byte[81920];
        while (true)
        {
            var read = await stream.ReadAsync(buffer, cancellation);
            if (read == 0) return collected.ToArray();
            // The cap is checked before writing, so the buffer never holds more than maxBytes, and
            // a body of exactly maxBytes is accepted.
            if (collected.Length + read > maxBytes)
                throw new RobloxApiException(MarketJson.UnreadableMessage);
            collected.Write(buffer, 0, read);
        }
    }

    /// <summary>
    /// The default port for https is 443. User info and IP literals are refused, and the host must
    /// be in the given set.
    /// </summary>
    private static bool IsAllowed(Uri uri, FrozenSet<string> hosts)
        => uri.IsAbsoluteUri && uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort
            && uri.UserInfo.Length == 0
            && uri.HostNameType == UriHostNameType.Dns
            && hosts.Contains(uri.Host);
}
