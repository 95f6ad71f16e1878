/*
 * Fetches public game data from Roblox's web APIs and images from its CDN, and turns the loosely
 * typed JSON into PublicGame and PublicListing records. Each query builds a fixed URL and goes
 * through GetJsonAsync and then SendAsync, which checks the host against an allow-list, applies
 * the per-request deadline and byte cap, and maps status codes and transport failures to
 * RobloxApiException messages. Batch queries split ids into chunks of fifty and keep only rows
 * whose id was asked for in that chunk. The JsonElement helpers (Rows, Id, Number, Text, Picture)
 * turn missing or mistyped fields into null, zero or empty instead of throwing. Image downloads
 * share one four-slot semaphore for the whole exchange.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Evnevan.Core.Games;

/// <summary>One game as Roblox's public games list describes it.</summary>
public sealed record PublicGame(
    string UniverseId,
    string RootPlaceId,
    string Name,
    string? Creator,
    string? Description,
    long Playing,
    long Visits,
    long Favorites,
    int MaxPlayers,
    string? Created,
    string? Updated,
    string? Genre);

/// <summary>One game on a list Roblox made: a sort or a recommendation.</summary>
public sealed record PublicListing(string UniverseId, string PlaceId, string Name, long PlayerCount);

/// <summary>
/// Read-only HTTPS access to Roblox's public game services (games, thumbnails, places, sorts)
/// and its image CDN. No cookies, no automatic redirects, bounded answers; a 429 comes back as a
/// <see cref="RobloxApiException"/> with its status.
/// </summary>
public sealed class RobloxPublicApi : IDisposable
{
    /// <summary>
    /// Caps on body size: JSON answers up to 1 MiB (1,048,576 bytes) and images up to 4 MiB.
    /// SendAsync refuses a larger declared length, and ReadAsync refuses a body once the collected
    /// bytes would pass the cap.
    /// </summary>
    public const int MaxJsonBytes = 1 * 1024 * 1024;
    public const int MaxImageBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Ids per request in the batch methods; Chunk splits 120 ids into 50, 50 and 20, so that takes
    /// three requests.
    /// </summary>
    public const int MaxBatch = 50;
    /// <summary>
    /// Serves as the per-request deadline when the constructor gets no timeout, and also as the
    /// handler's connect timeout.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// User-facing sentences carried by RobloxApiException. The unreadable one covers a bad status,
    /// bad JSON, an oversize body and a refused host alike.
    /// </summary>
    public const string UnreadableMessage = "Roblox sent an answer Evnevan could not read.";
    public const string LimitedMessage = "Roblox is limiting requests right now. Try again in a minute.";
    public const string TimeoutMessage = "Roblox did not answer in time.";
    public const string UnreachableMessage = "Could not reach Roblox.";

    /// <summary>
    /// Hosts SendAsync accepts for JSON. They are compared case-insensitively against Uri.Host by
    /// IsAllowed.
    /// </summary>
    private static readonly FrozenSet<string> ApiHosts = new[]
    {
        "games.roblox.com", "thumbnails.roblox.com", "apis.roblox.com"
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The only hosts TryImageUri and DownloadImageAsync accept; Picture filters image URLs found
    /// in JSON against this same set.
    /// </summary>
    private static readonly FrozenSet<string> ImageHosts = new[]
    {
        "tr.rbxcdn.com", "t0.rbxcdn.com", "t1.rbxcdn.com", "t2.rbxcdn.com", "t3.rbxcdn.com",
        "t4.rbxcdn.com", "t5.rbxcdn.com", "t6.rbxcdn.com", "t7.rbxcdn.com"
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    private readonly HttpClient client;
    private readonly string userAgent;
    private readonly TimeSpan timeout;

    // At most four image downloads in flight, so one list does not hammer the CDN.
    private readonly SemaphoreSlim downloads = new(4, 4);

    /// <summary>[timeout] is a test seam.</summary>
    public RobloxPublicApi(HttpMessageHandler handler, string version, TimeSpan? timeout = null)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // The version becomes part of the User-Agent header, so it must be 1 to 40 ASCII letters,
        // digits, '-', '.' or '_', starting with a letter or digit. "1.2.0-beta" passes; "-1" and
        // "1 2" throw.
        if (version is not { Length: > 0 and <= 40 }
            || !char.IsAsciiLetterOrDigit(version[0])
            || !version.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_'))
            throw new ArgumentException("The version cannot be sent as a user agent.", nameof(version));
        userAgent = "Evnevan/" + version;
        // The client owns and disposes the handler. Its own timeout is off because SendAsync gives
        // every request a linked deadline instead.
        client = new HttpClient(handler, disposeHandler: true) { Timeout = Timeout.InfiniteTimeSpan };
        this.timeout = timeout ?? DefaultTimeout;
    }

    /// <summary>The app's own bounded public-Roblox-only client.</summary>
    public static RobloxPublicApi CreateDefault(string version) => new(CreateHandler(), version);

    /// <summary>
    /// Cookies, redirects and credentials are off, so a redirect to another host is never followed:
    /// a 3xx reaches SendAsync as a non-200 status and becomes an error. Connections are recycled
    /// after ten minutes and capped at four per server.
    /// </summary>
    public static SocketsHttpHandler CreateHandler() => new()
    {
        UseCookies = false,
        AllowAutoRedirect = false,
        Credentials = null,
        DefaultProxyCredentials = null,
        PreAuthenticate = false,
        AutomaticDecompression = DecompressionMethods.All,
        ConnectTimeout = DefaultTimeout,
        PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        MaxConnectionsPerServer = 4,
    };

    /// <summary>
    /// A display name as it may be shown: control, format (bidi), private and unassigned characters
    /// dropped, each run of spaces made one plain space, trimmed. May come back empty.
    /// </summary>
    public static string Clean(string displayName)
    {
        var builder = new StringBuilder(displayName.Length);
        // Walks runes, not chars, so a surrogate pair is classified and then kept or dropped as
        // one character.
        foreach (var rune in displayName.EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);
            // The dropped categories include tabs and newlines (Control) and bidi marks (Format),
            // so "A\tB" becomes "AB" rather than "A B".
            if (category is UnicodeCategory.Control or UnicodeCategory.Format or UnicodeCategory.LineSeparator
                or UnicodeCategory.ParagraphSeparator or UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned
                || rune == Rune.ReplacementChar)
                continue;
            if (category == UnicodeCategory.SpaceSeparator)
            {
                // A space is added only after some kept text, and only one per run, so leading
                // spaces vanish: "  Big   Game " builds "Big Game " and TrimEnd gives "Big Game".
                if (builder.Length > 0 && builder[^1] != ' ') builder.Append(' ');
                continue;
            }
            builder.Append(rune.ToString());
        }
        return builder.ToString().TrimEnd();
    }

    /// <summary>Only an https address on one of Roblox's image hosts, on the default port.</summary>
    public static bool TryImageUri(string url, out Uri uri)
    {
        uri = null!;
        // Rejects an empty, relative or over-2048-character address before IsAllowed runs. On
        // false, uri is null despite its non-nullable type.
        if (string.IsNullOrEmpty(url) || url.Length > 2048
            || !Uri.TryCreate(url, UriKind.Absolute, out var parsed) || !IsAllowed(parsed, ImageHosts))
            return false;
        uri = parsed;
        return true;
    }

    /// <summary>The games for these universe ids, fifty a request; unknown ids are absent.</summary>
    public async Task<IReadOnlyList<PublicGame>> GamesAsync(IReadOnlyList<string> universeIds, CancellationToken cancellation)
    {
        var found = new List<PublicGame>();
        // Ids that GameIds.IsUniverseId refuses are dropped silently, and duplicates are removed
        // before chunking, so each valid id is asked for once.
        foreach (var batch in universeIds.Where(GameIds.IsUniverseId).Distinct(StringComparer.Ordinal).Chunk(MaxBatch))
        {
            var root = await GetJsonAsync("https://games.roblox.com/v1/games?universeIds=" + string.Join(',', batch), cancellation);
            foreach (var row in Rows(root, "data"))
            {
                // A row is kept only if its id was in this batch, it has a root place and a name,
                // and no earlier row gave the same universe. Any other row is skipped without
                // error.
                if (Id(row, "id") is not { } id || !batch.Contains(id) || Id(row, "rootPlaceId") is not { } place
                    || Text(row, "name") is not { } name || found.Any(game => game.UniverseId == id))
                    continue;
                // The creator name is read only when "creator" is an object; any other shape
                // leaves it null.
                var creator = row.TryGetProperty("creator", out var who) && who.ValueKind == JsonValueKind.Object
                    ? Text(who, "name") : null;
                found.Add(new PublicGame(id, place, Clean(name), creator, Text(row, "description"),
                    Number(row, "playing"), Number(row, "visits"), Number(row, "favoritedCount"),
                    (int)Math.Min(Number(row, "maxPlayers"), int.MaxValue),
                    Text(row, "created"), Text(row, "updated"), Text(row, "genre")));
            }
        }
        return found;
    }

    /// <summary>The universe a place belongs to, or null when Roblox knows no such place.</summary>
    public async Task<string?> UniverseOfAsync(string placeId, CancellationToken cancellation)
    {
        if (!GameIds.IsPlaceId(placeId)) throw new ArgumentException("Invalid place id.", nameof(placeId));
        var root = await GetJsonAsync("https://apis.roblox.com/universes/v1/places/" + placeId + "/universe", cancellation);
        // A non-object answer, or one without a usable "universeId", gives null. A 200 status is
        // still required; any other status throws from SendAsync.
        return root.ValueKind == JsonValueKind.Object ? Id(root, "universeId") : null;
    }

    /// <summary>Universe id to the address of its square icon, for the icons Roblox has ready.</summary>
    public async Task<IReadOnlyDictionary<string, string>> IconsAsync(IReadOnlyList<string> universeIds, CancellationToken cancellation)
    {
        var found = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var batch in universeIds.Where(GameIds.IsUniverseId).Distinct(StringComparer.Ordinal).Chunk(MaxBatch))
        {
            var root = await GetJsonAsync("https://thumbnails.roblox.com/v1/games/icons?universeIds=" + string.Join(',', batch)
                + "&size=256x256&format=Png&isCircular=false", cancellation);
            foreach (var row in Rows(root, "data"))
                if (Id(row, "targetId") is { } id && batch.Contains(id) && Picture(row) is { } url)
                    found.TryAdd(id, url);
        }
        return found;
    }

    /// <summary>Universe id to the addresses of up to [count] wide thumbnails, in Roblox's order.</summary>
    public async Task<IReadOnlyDictionary<string, IReadOnlyList<string>>> ThumbnailsAsync(
        IReadOnlyList<string> universeIds, int count, CancellationToken cancellation)
    {
        var found = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var batch in universeIds.Where(GameIds.IsUniverseId).Distinct(StringComparer.Ordinal).Chunk(MaxBatch))
        {
            var root = await GetJsonAsync("https://thumbnails.roblox.com/v1/games/multiget/thumbnails?universeIds="
                + string.Join(',', batch) + "&countPerUniverse=" + count.ToString(CultureInfo.InvariantCulture)
                + "&size=768x432&format=Png&isCircular=false", cancellation);
            foreach (var row in Rows(root, "data"))
                if (Id(row, "universeId") is { } id && batch.Contains(id))
                    found.TryAdd(id, Rows(row, "thumbnails").Select(Picture).OfType<string>().Take(count).ToList());
        }
        return found;
    }

    /// <summary>Games Roblox recommends to players of this one.</summary>
    public async Task<IReadOnlyList<PublicListing>> RecommendationsAsync(string universeId, CancellationToken cancellation)
    {
        if (!GameIds.IsUniverseId(universeId)) throw new ArgumentException("Invalid universe id.", nameof(universeId));
        var root = await GetJsonAsync("https://games.roblox.com/v1/games/recommendations/game/" + universeId + "?maxRows=6", cancellation);
        // Recommendation rows name their place "placeId" and sort rows name it "rootPlaceId";
        // Listings reads whichever name it is given.
        return Listings(Rows(root, "games"), "placeId");
    }

    /// <summary>Roblox's home sorts by id ("top-trending", "top-playing-now", …).</summary>
    public async Task<IReadOnlyDictionary<string, IReadOnlyList<PublicListing>>> SortsAsync(CancellationToken cancellation)
    {
        // Each call sends a fresh random session id.
        var root = await GetJsonAsync("https://apis.roblox.com/explore-api/v1/get-sorts?sessionId=" + Guid.NewGuid().ToString("D"), cancellation);
        var found = new Dictionary<string, IReadOnlyList<PublicListing>>(StringComparer.Ordinal);
        foreach (var sort in Rows(root, "sorts"))
            if (Text(sort, "sortId") is { } id)
                found.TryAdd(id, Listings(Rows(sort, "games"), "rootPlaceId"));
        return found;
    }

    /// <summary>Roblox's own image bytes, bounded. [url] must be on one of Roblox's image hosts over https.</summary>
    public async Task<byte[]> DownloadImageAsync(string url, CancellationToken cancellation)
    {
        // A refused address fails before a download slot is taken.
        if (!TryImageUri(url, out var uri)) throw new RobloxApiException(UnreadableMessage);
        // The wait sits before the try, so a cancelled wait never releases a slot it did not take.
        // The finally releases the slot only after the body is read.
        await downloads.WaitAsync(cancellation);
        try { return await SendAsync(uri, ImageHosts, MaxImageBytes, "image/png,image/webp,image/jpeg,image/*;q=0.8", cancellation); }
        finally { downloads.Release(); }
    }

    public void Dispose()
    {
        client.Dispose();
        downloads.Dispose();
    }

    /// <summary>
    /// Parses the capped body with a depth limit of 16, then clones the root so it stays usable
    /// after the JsonDocument is disposed. Malformed JSON becomes the unreadable error.
    /// </summary>
    private async Task<JsonElement> GetJsonAsync(string url, CancellationToken cancellation)
    {
        var bytes = await SendAsync(new Uri(url), ApiHosts, MaxJsonBytes, "application/json", cancellation);
        try
        {
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 16 });
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            throw new RobloxApiException(UnreadableMessage);
        }
    }

    /// <summary>One bounded exchange: only 200 is an answer.</summary>
    private async Task<byte[]> SendAsync(Uri uri, FrozenSet<string> hosts, int maxBytes, string accept, CancellationToken cancellation)
    {
        // The host is checked here as well as in the callers, so every request passes the
        // allow-list whatever URL it was built from.
        if (!IsAllowed(uri, hosts)) throw new RobloxApiException(UnreadableMessage);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The deadline covers both headers and body, because ResponseHeadersRead hands the body
        // stream to ReadAsync under the same linked token.
        linked.CancelAfter(timeout);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
            request.Headers.TryAddWithoutValidation("Accept", accept);
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token);
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                throw new RobloxApiException(LimitedMessage, 429);
            if (response.StatusCode != HttpStatusCode.OK)
                throw new RobloxApiException(UnreadableMessage, (int)response.StatusCode);
            // ContentLength is null when the server sends no length. The comparison is then false,
            // and only ReadAsync's running count applies.
            if (response.Content.Headers.ContentLength > maxBytes)
                throw new RobloxApiException(UnreadableMessage);
            return await ReadAsync(response.Content, maxBytes, linked.Token);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            // A cancellation while the caller's token is still live can only come from the
            // deadline, so it becomes the timeout message. The caller's own cancellation
            // propagates unchanged.
            throw new RobloxApiException(TimeoutMessage);
        }
        catch (Exception error) when (error is HttpRequestException or IOException)
        {
            // Transport failures, such as name lookup, a refused connection or a broken stream
            // during the read, all become one "could not reach" message with no status.
            throw new RobloxApiException(UnreachableMessage);
        }
    }

    /// <summary>Reads response content in full under the cap, refusing it as soon as it passes.</summary>
    private static async Task<byte[]> ReadAsync(HttpContent content, int maxBytes, CancellationToken cancellation)
    {
        await using var stream = await content.ReadAsStreamAsync(cancellation);
        using var collected = new MemoryStream();
        var buffer = new byte[81920];
        while (true)
        {
            var read = await stream.ReadAsync(buffer, cancellation);
            if (read == 0) return collected.ToArray();
            // The body is refused as soon as the total would pass the cap. With a cap of
            // 1,048,576, 1,040,000 bytes collected plus a 20,000-byte read is refused. A body of
            // exactly the cap is accepted.
            if (collected.Length + read > maxBytes) throw new RobloxApiException(UnreadableMessage);
            collected.Write(buffer, 0, read);
        }
    }

    /// <summary>
    /// Each entry needs a universe id, a place id under the given property name, and a name. The
    /// first row for each universe wins.
    /// </summary>
    private static List<PublicListing> Listings(IEnumerable<JsonElement> rows, string placeName)
    {
        var found = new List<PublicListing>();
        foreach (var row in rows)
            if (Id(row, "universeId") is { } id && Id(row, placeName) is { } place && Text(row, "name") is { } name
                && found.All(other => other.UniverseId != id))
                found.Add(new PublicListing(id, place, Clean(name), Number(row, "playerCount")));
        return found;
    }

    private static string? Picture(JsonElement row) =>
        Text(row, "state") == "Completed" && Text(row, "imageUrl") is { } url && TryImageUri(url, out _) ? url : null;

    /// <summary>
    /// Only array entries that are JSON objects are returned, so the row helpers can call
    /// TryGetProperty without throwing. A missing or non-array property gives an empty sequence.
    /// </summary>
    private static IEnumerable<JsonElement> Rows(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var rows) && rows.ValueKind == JsonValueKind.Array
            ? rows.EnumerateArray().Where(row => row.ValueKind == JsonValueKind.Object)
            : [];

    /// <summary>
    /// Returns the number's exact raw JSON text, so a large id is never rounded through a
    /// floating-point value. Strings, nulls and numbers that GameIds.IsUniverseId refuses give
    /// null. Place ids are read through this same check.
    /// </summary>
    private static string? Id(JsonElement row, string name) =>
        row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            && GameIds.IsUniverseId(value.GetRawText()) ? value.GetRawText() : null;

    /// <summary>
    /// Missing, fractional, negative or beyond-long values all read as 0.
    /// </summary>
    private static long Number(JsonElement row, string name) =>
        row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt64(out var number) && number >= 0 ? number : 0;

    private static string? Text(JsonElement row, string name) =>
        row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Requires https on the default port, no user info, a DNS host name rather than an IP literal,
    /// and membership in the given set.
    /// </summary>
    private static bool IsAllowed(Uri uri, FrozenSet<string> hosts)
        => uri.IsAbsoluteUri && uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort
            && uri.UserInfo.Length == 0
            && uri.HostNameType == UriHostNameType.Dns
            && hosts.Contains(uri.Host);
}
