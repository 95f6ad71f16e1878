using System.Collections.Frozen;
using System.Globalization;
using System.Net;
using System.Text.Json;
using Evnevan.Core.Games;

namespace Evnevan.Core.Avatar;

/// <summary>
/// Asks Roblox who a user is, whether their avatar images are ready, and what state their 3D
/// avatar is in. Requests to each Roblox host start at least a second apart, and a 429 is retried
/// after a growing, jittered wait.
///
/// <para>
/// An optional Evnevan service may answer the avatar-3d check in place of thumbnails.roblox.com:
/// with one set, Avatar3dAsync asks its /v1/avatar-3d/{id}. A service that cannot be reached fails
/// the check rather than falling back to Roblox. The avatar file itself still comes from the
/// Roblox CDN.
/// </para>
/// <para>The other calls do not change.</para>
/// </summary>
/// <remarks>Dispose releases the shared client.</remarks>
public sealed partial class RobloxAvatarApi : IDisposable
{
    private readonly HttpClient client;

    private readonly string userAgent;
    private readonly GamesClock clock;
    private readonly Func<double> random;

    private readonly TimeSpan timeout;

    private readonly FrozenDictionary<string, HostTurn> turns;

    private readonly Uri? service;

    private readonly HostTurn? serviceTurn;

    // At most four downloads at once; each holds a buffer of up to the caller's limit.
    private readonly SemaphoreSlim downloads = new(initialCount: 4, maxCount: 4);

    /// <summary>The time a single request may take before it is treated as failed.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Two requests to the same host never start closer together than this.</summary>
    public static readonly TimeSpan Spacing = TimeSpan.FromSeconds(1);

    /// <summary>Waits after each 429 before trying again; after the last one the call fails.</summary>
    public static readonly IReadOnlyList<TimeSpan> Backoff =
    [
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60),
    ];

    /// <summary>How long the avatar-3d poll waits between checks while Roblox reports Pending.</summary>
    public static readonly TimeSpan PendingRetry = TimeSpan.FromSeconds(2.5);

    /// <summary>How long a picture poll waits between checks while Roblox reports Pending.</summary>
    public static readonly TimeSpan PicturePendingRetry = TimeSpan.FromSeconds(2.5);

    /// <summary>Where avatar thumbnails live.</summary>
    private static readonly FrozenSet<string> PictureHosts =
        new[] { "tr.rbxcdn.com" }.Concat(RobloxCdn.Hosts).ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Compared ordinally, so state names must match Roblox's casing exactly.
    /// </summary>
    private static readonly FrozenSet<string> States = new[]
    {
        "Error",
        "Completed",
        "InReview",
        "Pending",
        "Blocked",
        "TemporarilyUnavailable",
    }.ToFrozenSet(StringComparer.Ordinal);

    private static readonly JsonDocumentOptions JsonOptions = new() { MaxDepth = 16 };

    /// <summary>The message for a 3D avatar request that Roblox refuses without a signed-in account.</summary>
    public const string SignInRequiredMessage =
        "Roblox now shows 3D avatars only to apps signed in to Roblox, so Evnevan cannot load this avatar.";

    /// <summary>Shown when the Evnevan service fails to get the avatar.</summary>
    public const string ServiceFailedMessage =
        "The Evnevan service could not get this avatar from Roblox. Try again in a minute.";

    public const string ServiceRateLimitedMessage =
        "The Evnevan service is busy right now. Try again in a minute.";

    public const string ServiceUnreachableMessage = "Could not reach the Evnevan service.";
    public const string ServiceTimeoutMessage = "The Evnevan service did not answer in time.";

    /// <summary>The largest avatar-3d answer read from the service.</summary>
    public const int MaxServiceBytes = 16 * 1024;

    /// <summary>The largest JSON answer read from Roblox.</summary>
    public const int MaxJsonBytes = 1024 * 1024;

    /// <summary>How many redirects a request follows before it fails.</summary>
    public const int MaxRedirects = 3;

    /// <summary>Spreads the waits after a 429 so simultaneous grids do not retry together.</summary>
    public const double Jitter = 0.25;

    private const string UsersHost = "users.roblox.com";
    private const string ThumbnailsHost = "thumbnails.roblox.com";

    /// <summary>
    /// How many times the avatar-3d poll looks again while Roblox still reports Pending, so five
    /// checks in all.
    /// </summary>
    public const int PendingRetries = 4;

    /// <summary>The most ids one batch call accepts.</summary>
    public const int MaxUsers = 50;

    /// <summary>
    /// How many times a picture poll looks again while Roblox still reports Pending, so three
    /// checks in all.
    /// </summary>
    public const int PicturePendingRetries = 2;

    public RobloxAvatarApi(
        HttpMessageHandler handler,
        string version,
        GamesClock? clock = null,
        Func<double>? random = null,
        TimeSpan? timeout = null,
        string? serviceOrigin = null)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // The version must be 1 to 40 characters, start with a letter or digit, and use only
        // letters, digits and - . _. It is later sent with TryAddWithoutValidation, so this check
        // is what keeps the User-Agent well formed.
        if (version is null || version.Length is 0 or > 40
            || !char.IsAsciiLetterOrDigit(version[0])
            || !version.All(static ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_'))
        {
            throw new ArgumentException("The version cannot be sent as a user agent.", nameof(version));
        }

        if (serviceOrigin is not null && !ServiceConfig.IsApiOrigin(serviceOrigin))
        {
            throw new ArgumentException(
                "The Evnevan service must be https://host[:port], or http://127.0.0.1:port for a local server.",
                nameof(serviceOrigin));
        }

        userAgent = "Evnevan/" + version;
        // The client owns the handler, and Dispose releases both.
        client = new HttpClient(handler, disposeHandler: true)
        {
            // Per request; connect is bounded on the handler.
            Timeout = Timeout.InfiniteTimeSpan,
        };
        this.clock = clock ?? GamesClock.Real;
        this.random = random ?? Random.Shared.NextDouble;
        this.timeout = timeout ?? DefaultTimeout;
        // Only these two hosts get a turn. ApiAsync indexes this dictionary and throws
        // KeyNotFoundException for any other host.
        turns = new[] { UsersHost, ThumbnailsHost }.ToFrozenDictionary(
            static host => host,
            static host => new HostTurn(host),
            StringComparer.OrdinalIgnoreCase);

        if (serviceOrigin is not null)
        {
            service = new Uri(serviceOrigin, UriKind.Absolute);
            // The service gets its own gate and clock. Its checks never queue behind users or
            // thumbnails traffic, and that traffic never queues behind them.
            serviceTurn = new HostTurn(service.Host);
        }
    }

    /// <summary>The default handler Evnevan uses outside tests.</summary>
    public static SocketsHttpHandler CreateHandler()
    {
        return new SocketsHttpHandler
        {
            // No cookies: nothing from another endpoint is ever sent with a request, and a cookie
            // set anywhere is not stored for a later one.
            UseCookies = false,
            AllowAutoRedirect = false,
            Credentials = null,
            DefaultProxyCredentials = null,
            // Never proactive: public JSON carries no bearer token this could lend out silently.
            PreAuthenticate = false,
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = DefaultTimeout,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            MaxConnectionsPerServer = 4,
        };
    }

    /// <summary>Uses the system handler and the real clock.</summary>
    /// <param name="serviceOrigin">
    /// A public website origin, https://host[:port], or http://127.0.0.1:port for a local server.
    /// Only the avatar-3d checks go to it; everything else stays on Roblox.
    /// </param>
    public static RobloxAvatarApi CreateDefault(string version, string? serviceOrigin = null)
        => new(CreateHandler(), version, serviceOrigin: serviceOrigin);

    /// <summary>The Evnevan service's origin, or null when none is set.</summary>
    public Uri? Service => service;

    /// <summary>
    /// Who a username is. The endpoint matches case-insensitively, so the first answer for the
    /// requested name with a valid id and account name decides.
    /// </summary>
    /// <returns>Null when nobody has that name.</returns>
    /// <exception cref="RobloxApiException">Rate limits, failed requests and unreadable answers.</exception>
    public async Task<RobloxUser?> UserAsync(string username, CancellationToken cancellation)
    {
        if (!AvatarRules.IsUsername(username))
        {
            throw new ArgumentException(AvatarRules.UsernameRule, nameof(username));
        }

        byte[] content = JsonSerializer.SerializeToUtf8Bytes(
            new { usernames = new[] { username }, excludeBannedUsers = true });
        using JsonDocument doc = Parse(await ApiAsync(
            HttpMethod.Post, new Uri("https://users.roblox.com/v1/usernames/users"),
            content, refused: null, cancellation));

        if (doc.RootElement.ValueKind != JsonValueKind.Object
            || !doc.RootElement.TryGetProperty("data", out JsonElement data)
            || data.ValueKind != JsonValueKind.Array)
        {
            throw Unexpected();
        }

        foreach (JsonElement row in data.EnumerateArray())
        {
            // The name is matched case-insensitively, and the first row with a valid id and
            // account name decides.
            if (row.ValueKind != JsonValueKind.Object
                || !row.TryGetProperty("requestedUsername", out JsonElement asked)
                || Text(asked) is not { } name
                || !string.Equals(name, username, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!row.TryGetProperty("id", out JsonElement rawId)
                || Id(rawId) is not { } id
                || !row.TryGetProperty("name", out JsonElement rawName)
                || Text(rawName) is not { } account
                || !IsAccountName(account))
            {
                continue;
            }

            var shown = row.TryGetProperty("displayName", out JsonElement rawShown)
                && Text(rawShown) is { } text
                ? Games.RobloxPublicApi.Clean(text)
                : "";
            // An empty or fully cleaned-away display name falls back to the account name.
            return new RobloxUser(id, account, shown.Length > 0 ? shown : account);
        }

        return null;
    }

    /// <summary>
    /// The state of a user's 3D avatar. A request Roblox refuses fails with
    /// <see cref="SignInRequiredMessage"/>.
    /// </summary>
    /// <param name="userId">A decimal user id.</param>
    /// <returns>
    /// The state after up to <see cref="PendingRetries"/> further checks while Pending; Completed
    /// carries the CDN url. With a service address set, a Completed state's url is still on the
    /// Roblox CDN: its bytes come straight from there.
    /// </returns>
    public async Task<Avatar3dState> Avatar3dAsync(string userId, CancellationToken cancellation)
    {
        if (!AvatarRules.IsUserId(userId))
        {
            throw new ArgumentException("Invalid user id.", nameof(userId));
        }

        // The path starts with a slash, so it resolves from the origin's root.
        var uri = service is null
            ? new Uri("https://thumbnails.roblox.com/v1/users/avatar-3d?userId=" + userId)
            : new Uri(service, "/v1/avatar-3d/" + userId);

        int round = 0;
        while (true)
        {
            if (round > 0)
            {
                // Still Pending: wait before checking again.
                await clock.Delay(PendingRetry, cancellation);
            }

            byte[]? bytes;
            if (service is null)
            {
                // Only this call passes a refusal message. Other Roblox calls treat a refusal like
                // any other failure.
                bytes = await ApiAsync(HttpMethod.Get, uri, null, SignInRequiredMessage, cancellation);
            }
            else
            {
                // The service's own 429 gets its own message, not Roblox's.
                bytes = await TurnAsync(
                    serviceTurn!, ServiceRateLimitedMessage,
                    ct => SendServiceAsync(uri, ct), cancellation);
            }

            Avatar3dState state = ReadState(bytes, userId);
            // On the fifth check a Pending state is returned as is. Callers must handle Pending as
            // well as the final states.
            if (state.State != "Pending" || round == PendingRetries)
            {
                return state;
            }

            round++;
        }
    }

    /// <summary>Bytes from the Roblox CDN only, and never more than asked.</summary>
    /// <exception cref="RobloxApiException">Not an avatar CDN, redirect loop, bad status, or rate-limited.</exception>
    public async Task<byte[]> DownloadAsync(Uri uri, int maxBytes, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(uri);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxBytes, 1);

        // CDN file urls may carry no query or fragment.
        if (!RobloxCdn.IsAllowed(uri)
            || uri.Query.Length != 0
            || uri.Fragment.Length != 0)
        {
            throw Unexpected();
        }

        // No per-host gate: avatars live on one CDN, where spacing it would serialise a batch.
        await downloads.WaitAsync(cancellation);
        try
        {
            Sent sent = await SendAsync(HttpMethod.Get, uri, content: null, RobloxCdn.Hosts, maxBytes, "*/*", refused: null, cancellation);
            if (sent.RateLimited)
            {
                throw new RobloxApiException(RateLimitedMessage);
            }

            return sent.Body!;
        }
        finally
        {
            // Released in finally, so a failed or cancelled download never keeps one of the four
            // slots.
            downloads.Release();
        }
    }

    /// <summary>
    /// Who each id names. An id Roblox does not know is simply absent from the result, as is one
    /// it shaped wrongly or answered for an id that was not asked, so a partial batch still answers.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, RobloxUser>> UsersAsync(
        IReadOnlyCollection<string> userIds, CancellationToken cancellation)
    {
        var asked = UserIds(userIds);
        var found = new Dictionary<string, RobloxUser>(StringComparer.Ordinal);
        // An empty request returns at once without contacting Roblox.
        if (asked.Count == 0)
        {
            return found;
        }

        // Ids go out as JSON numbers, not strings.
        byte[] content = JsonSerializer.SerializeToUtf8Bytes(new
        {
            userIds = asked.Select(static id => long.Parse(id, CultureInfo.InvariantCulture)),
            excludeBannedUsers = false,
        });
        using JsonDocument doc = Parse(await ApiAsync(
            HttpMethod.Post, new Uri("https://users.roblox.com/v1/users"),
            content, refused: null, cancellation));

        // A missing or non-array data field fails the whole batch, while a bad row only drops that
        // row.
        foreach (JsonElement row in DataRows(doc))
        {
            if (row.ValueKind != JsonValueKind.Object
                || !row.TryGetProperty("id", out JsonElement rawId)
                || Id(rawId) is not { } id
                || !asked.Contains(id)
                || !row.TryGetProperty("name", out JsonElement rawName)
                || Text(rawName) is not { } name
                || !IsAccountName(name))
            {
                continue;
            }

            var shown = row.TryGetProperty("displayName", out JsonElement rawShown)
                && Text(rawShown) is { } text
                ? Games.RobloxPublicApi.Clean(text)
                : "";
            // The first row for an id wins.
            found.TryAdd(id, new RobloxUser(id, name, shown.Length > 0 ? shown : name));
        }

        return found;
    }

    /// <summary>
    /// Which avatar images are ready, per id, one request per poll. An id the answer does not
    /// name, or names for another id, is left out so the caller asks again; a Completed entry
    /// without a trusted image url comes back as Error.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, UserPictureState>> PicturesAsync(
        UserPicture picture, IReadOnlyCollection<string> userIds, CancellationToken cancellation)
    {
        var results = new Dictionary<string, UserPictureState>(StringComparer.Ordinal);
        // This comes from the de-duplicated set, so each id is asked at most once.
        var ask = UserIds(userIds).ToList();
        string path = picture == UserPicture.Avatar
            ? "/v1/users/avatar"
            : "/v1/users/avatar-headshot";
        string size = picture == UserPicture.Avatar ? "420x420" : "150x150";

        int round = 0;
        while (ask.Count > 0)
        {
            if (round > 0)
            {
                // Some are still Pending: wait before checking them again.
                await clock.Delay(PicturePendingRetry, cancellation);
            }

            var target = new Uri(
                "https://" + ThumbnailsHost + path
                + "?userIds=" + string.Join(',', ask)
                + "&size=" + size + "&format=Png&isCircular=false");
            byte[] body = await ApiAsync(HttpMethod.Get, target, null, refused: null, cancellation);

            // Only ids asked this round are accepted. A row for an id that finished earlier cannot
            // overwrite its stored state.
            var asked = ask.ToHashSet(StringComparer.Ordinal);
            var rows = new Dictionary<string, UserPictureState>(StringComparer.Ordinal);
            using (JsonDocument doc = Parse(body))
            {
                foreach (JsonElement row in DataRows(doc))
                {
                    if (row.ValueKind == JsonValueKind.Object
                        && row.TryGetProperty("targetId", out JsonElement rawId)
                        && Id(rawId) is { } id
                        && asked.Contains(id))
                    {
                        // The first row for an id wins, and later duplicates are ignored.
                        rows.TryAdd(id, ReadPicture(row));
                    }
                }
            }

            var pending = new List<string>();
            foreach (string id in ask)
            {
                if (!rows.TryGetValue(id, out UserPictureState state))
                {
                    // An id the answer skipped is dropped even if an earlier round stored it as
                    // Pending. An absent id means "ask again", never a stale state.
                    results.Remove(id);
                    continue;
                }

                results[id] = state;
                // After round 2 a Pending id is no longer asked. It stays in the results as
                // Pending, so a caller can see Pending after three checks.
                if (state.State == "Pending" && round < PicturePendingRetries)
                {
                    pending.Add(id);
                }
            }

            ask = pending;
            round++;
        }

        return results;
    }

    /// <summary>
    /// Bytes from an avatar CDN only, and never more than asked: four downloads run at once, each
    /// buffered whole under this limit.
    /// </summary>
    /// <exception cref="RobloxApiException">Not an avatar CDN, redirect loop, bad status, or rate-limited.</exception>
    public async Task<byte[]> DownloadPictureAsync(string url, int maxBytes, CancellationToken cancellation)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxBytes, 1);

        if (!IsPictureUrl(url, out Uri? uri))
        {
            throw Unexpected();
        }

        // No per-host gate: strips live on one CDN, where spacing it would serialise a poll.
        await downloads.WaitAsync(cancellation);
        try
        {
            Sent sent = await SendAsync(
                HttpMethod.Get, uri!, content: null, PictureHosts, maxBytes,
                "image/png,image/*;q=0.8", refused: null, cancellation);
            if (sent.RateLimited)
            {
                throw new RobloxApiException(RateLimitedMessage);
            }

            return sent.Body!;
        }
        finally
        {
            downloads.Release();
        }
    }

    /// <summary>True for an avatar-thumbnail url: exact host, https, well formed, of bounded length.</summary>
    public static bool IsPictureUrl(string? url, out Uri? uri)
    {
        uri = null;
        // Unlike DownloadAsync, a query string is allowed here; only a fragment is refused.
        // Anything over 400 characters is rejected before parsing.
        if (string.IsNullOrEmpty(url) || url.Length > 400
            || !Uri.TryCreate(url, UriKind.Absolute, out Uri? parsed)
            || !IsAllowed(parsed, PictureHosts)
            || parsed.Fragment.Length != 0)
        {
            return false;
        }

        uri = parsed;
        return true;
    }

    private static UserPictureState ReadPicture(JsonElement row)
    {
        // A missing, non-string or unlisted state, compared case-sensitively, is read as Error.
        if (!row.TryGetProperty("state", out JsonElement rawState)
            || Text(rawState) is not { } name || !States.Contains(name))
        {
            return new UserPictureState("Error", ImageUrl: null);
        }

        if (name != "Completed")
        {
            return new UserPictureState(name, ImageUrl: null);
        }

        string? image = row.TryGetProperty("imageUrl", out JsonElement rawImage)
            ? Text(rawImage) : null;
        // The original string is kept, not the parsed Uri. DownloadPictureAsync parses it again
        // with the same check.
        return IsPictureUrl(image, out _)
            ? new UserPictureState(name, image)
            : new UserPictureState("Error", ImageUrl: null);
    }

    /// <summary>
    /// The requested ids, each at most 19 digits that fit a long. One bad id fails the call rather
    /// than being quietly skipped.
    /// </summary>
    private static HashSet<string> UserIds(IReadOnlyCollection<string> userIds)
    {
        ArgumentNullException.ThrowIfNull(userIds);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (string item in userIds)
        {
            // NumberStyles.None rejects signs, spaces and separators. The 19-digit bound plus
            // TryParse rejects values above long.MaxValue (9223372036854775807), so long.Parse in
            // UsersAsync cannot throw.
            if (!AvatarRules.IsUserId(item) || item.Length > 19
                || !long.TryParse(item, NumberStyles.None, CultureInfo.InvariantCulture, out _))
            {
                throw new ArgumentException("Invalid user id.", nameof(userIds));
            }

            seen.Add(item);
        }

        // The count is taken after duplicates collapse, so 60 copies of one id pass as a single
        // user.
        return seen.Count > MaxUsers
            ? throw new ArgumentException($"Ask for at most {MaxUsers} users at a time.", nameof(userIds))
            : seen;
    }

    private static JsonElement.ArrayEnumerator DataRows(JsonDocument doc)
    {
        return doc.RootElement.ValueKind != JsonValueKind.Object
            || !doc.RootElement.TryGetProperty("data", out JsonElement data)
            || data.ValueKind != JsonValueKind.Array
            ? throw Unexpected()
            : data.EnumerateArray();
    }

    /// <summary>Release the shared client and any in-flight request with it.</summary>
    public void Dispose()
    {
        client.Dispose();
        downloads.Dispose();
        foreach (HostTurn turn in turns.Values)
        {
            turn.Gate.Dispose();
        }

        serviceTurn?.Gate.Dispose();
    }

    private static Avatar3dState ReadState(byte[] body, string userId)
    {
        using JsonDocument doc = Parse(body);
        JsonElement root = doc.RootElement;
        // The targetId is compared as raw JSON text, ordinally. It must spell exactly the decimal
        // string that was asked, or the answer is rejected.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("targetId", out JsonElement rawTarget)
            || Id(rawTarget) != userId)
        {
            // It names the user we asked about or it might be about anyone.
            throw Unexpected();
        }

        if (!root.TryGetProperty("state", out JsonElement rawState)
            || Text(rawState) is not { } name || !States.Contains(name))
        {
            return new Avatar3dState("Error", ImageUrl: null);
        }

        if (name != "Completed")
        {
            return new Avatar3dState(name, ImageUrl: null);
        }

        // The url only counts on the CDN host; anything else is an error whatever the state says.
        string? url = root.TryGetProperty("imageUrl", out JsonElement rawUrl) ? Text(rawUrl) : null;
        // A Completed state whose url fails the CDN check is downgraded to Error.
        return RobloxCdn.TryFileUrl(url, out Uri? image)
            ? new Avatar3dState(name, image)
            : new Avatar3dState("Error", ImageUrl: null);
    }

    private Task<byte[]> ApiAsync(
        HttpMethod method, Uri uri, byte[]? content, string? refused, CancellationToken cancellation)
    {
        // Both hosts are in turns: only an origin the caller built is not, and that is Avatar3dAsync.
        HostTurn turn = turns[uri.Host];
        return TurnAsync(turn, RateLimitedMessage, ct =>
            SendAsync(method, uri, content, turn.Host, MaxJsonBytes, "application/json", refused, ct), cancellation);
    }

    /// <summary>
    /// One request a second per host, with a jittered backoff after each 429. The gate is held over
    /// the sleep and each retry's send alike.
    /// </summary>
    private async Task<byte[]> TurnAsync(HostTurn turn, string rateLimited,
        Func<CancellationToken, Task<Sent>> send, CancellationToken cancellation)
    {
        // The gate stays held through every backoff sleep. A run of 429s therefore stalls every
        // other caller to the same host for 100 to 125 s in total, so the host sees no traffic
        // while it is limiting.
        await turn.Gate.WaitAsync(cancellation);
        try
        {
            int attempt = 0;
            while (true)
            {
                // Under the gate, so concurrent callers queue behind one another rather than
                // spacing only the waiting.
                TimeSpan wait = turn.Next - clock.UtcNow;
                if (wait > TimeSpan.Zero)
                {
                    await clock.Delay(wait, cancellation);
                }

                // Next is stamped before the send. Spacing therefore runs from the start of each
                // request, and a slow answer does not push the following one further back. Each
                // retry after a 429 is stamped the same way.
                turn.Next = clock.UtcNow + Spacing;
                Sent sent = await send(cancellation);
                if (!sent.RateLimited)
                {
                    // An answer that was neither rate-limited nor carried a body counts as
                    // unreadable.
                    return sent.Body ?? throw Unexpected();
                }

                if (attempt == Backoff.Count)
                {
                    throw new RobloxApiException(rateLimited);
                }

                TimeSpan delay = Backoff[attempt];
                // Waits are delay × (1 + 0.25 × r), with r clamped to [0, 1]. The first 429 waits
                // 10 to 12.5 s, the second 30 to 37.5 s and the third 60 to 75 s. A fourth 429
                // throws, so each call makes at most four sends.
                await clock.Delay(
                    delay + (delay * (Jitter * Math.Clamp(random(), 0, 1))), cancellation);
                attempt++;
            }
        }
        finally
        {
            turn.Gate.Release();
        }
    }

    // Shown when Roblox keeps answering 429 after every backoff.
    private const string RateLimitedMessage =
        "Roblox is limiting requests right now. Try again in a minute.";

    /// <summary>One roundtrip to the service, bounded as the handler bounds Roblox's.</summary>
    private async Task<Sent> SendServiceAsync(Uri uri, CancellationToken cancellation)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(timeout);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
            request.Headers.TryAddWithoutValidation("Accept", "application/json");

            using HttpResponseMessage response = await client.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            switch ((int)response.StatusCode)
            {
                // A declared Content-Length above 16384 is refused here. Without the guard,
                // ReadAsync would return null, which also ends in Unexpected.
                case 200 when response.Content.Headers.ContentLength is > MaxServiceBytes:
                    // A declared over-length answer is refused before a byte is read; a chunked one
                    // is still bounded by the body's own cap.
                    throw Unexpected();
                case 200:
                    byte[]? read = await ReadAsync(response.Content, MaxServiceBytes, deadline.Token);
                    return new Sent(read ?? throw Unexpected(), false);
                // The service's 429 is retried by TurnAsync under the service's own gate and
                // backoff.
                case 429:
                    return new Sent(null, true);
                case 401 or 403 or 404:
                    // The service turned the request down: read as Roblox's refusal.
                    throw new RobloxApiException(SignInRequiredMessage);
                case >= 500 and <= 599:
                    // The service failed; a later try may succeed.
                    throw new RobloxApiException(ServiceFailedMessage);
                default:
                    // Anything else is a service that cannot answer.
                    throw Unexpected();
            }
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new RobloxApiException(ServiceTimeoutMessage);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            throw new RobloxApiException(ServiceUnreachableMessage);
        }
    }

    /// <summary>The whole body, or null when it is longer than <paramref name="maxBytes"/>.</summary>
    private static async Task<byte[]?> ReadAsync(HttpContent content, int maxBytes, CancellationToken cancellation)
    {
        await using Stream stream = await content.ReadAsStreamAsync(cancellation);
        using var buffer = new MemoryStream();
        // 81920 bytes keeps the chunk under the runtime's 85,000-byte large-object threshold.
        byte[] chunk = new byte[81920];
        while (true)
        {
            int read = await stream.ReadAsync(chunk, cancellation);
            if (read == 0)
            {
                return buffer.ToArray();
            }

            // The check runs before the write, so the buffer never exceeds maxBytes. A body of
            // exactly maxBytes is accepted. With maxBytes 16384, 16000 bytes buffered and a
            // 500-byte chunk read, the result is null.
            if (buffer.Length + read > maxBytes)
            {
                return null;
            }

            buffer.Write(chunk, 0, read);
        }
    }

    private static bool IsAllowed(Uri uri, FrozenSet<string> hosts)
    {
        return uri.IsAbsoluteUri
            && uri.Scheme == Uri.UriSchemeHttps
            && uri.IsDefaultPort
            && uri.UserInfo.Length == 0
            && uri.HostNameType == UriHostNameType.Dns
            && hosts.Contains(uri.Host);
    }

    /// <summary>
    /// Roblox answers usernames with names of letters, digits and underscores only, up to long
    /// legacy names; anything else under that field is not an account name and is never shown.
    /// </summary>
    private static bool IsAccountName(string name)
    {
        // Accepts 1 to 32 ASCII letters, digits or underscores.
        return name.Length is >= 1 and <= 32 && name.All(static ch => char.IsAsciiLetterOrDigit(ch) || ch == '_');
    }

    private static string? Text(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        try
        {
            // A string that cannot be decoded counts as absent rather than failing the whole
            // answer.
            return element.GetString();
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The id is kept as the number's JSON text, so it compares directly with the decimal strings
    /// callers pass, with no numeric conversion.
    /// </summary>
    private static string? Id(JsonElement element)
    {
        return element.ValueKind == JsonValueKind.Number && AvatarRules.IsUserId(element.GetRawText())
            ? element.GetRawText()
            : null;
    }

    private static JsonDocument Parse(byte[] body)
    {
        try
        {
            // Nesting deeper than 16 levels, like any malformed JSON, becomes the
            // unreadable-answer error.
            return JsonDocument.Parse(body, JsonOptions);
        }
        catch (JsonException)
        {
            throw Unexpected();
        }
    }

    private static RobloxApiException Unexpected()
        => new(RobloxPublicApi.UnreadableMessage);

    /// <summary>One outcome of a request: the body, or that it was rate-limited.</summary>
    private readonly record struct Sent(byte[]? Body, bool RateLimited);

    /// <summary>The per-host clock kept under the gate.</summary>
    private sealed class HostTurn
    {
        public readonly FrozenSet<string> Host;
        public readonly SemaphoreSlim Gate;
        /// <summary>
        /// This starts at DateTimeOffset's default. The first wait is then negative, and the first
        /// request to a host goes out at once.
        /// </summary>
        public DateTimeOffset Next;

        public HostTurn(string host)
        {
            // A one-element set, so it can be passed wherever a set of allowed hosts is expected.
            Host = new[] { host }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);
            Gate = new SemaphoreSlim(1, 1);
        }
    }
}
