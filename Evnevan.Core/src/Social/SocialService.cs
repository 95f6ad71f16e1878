/*
 * Connects the app to the Evnevan web service. DispatchAsync and DispatchBillingAsync answer the
 * page's social_* and billing_* requests, and SignInAsync runs a Roblox OAuth sign-in with PKCE
 * through a loopback listener, keeping the bearer token in a JSON file under the data directory.
 * All service traffic goes through SendAsync. Read parses each answer, Checked validates it, and
 * PictureAsync swaps each avatar address for a locally cached copy. The token, the last Me, the
 * last FriendLists and the sign-in time are shared state guarded by one lock, and sign-out or a
 * 401 clears them together. After Start, a background loop fetches Me when it is missing and steps
 * PresenceSync through SyncClient every Tick, or at once after Wake.
 */
using System.Collections.Frozen;
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evnevan.Core.Accounts;
using Evnevan.Core.Games;

namespace Evnevan.Core.Social;

/// <summary>The person's friends and the friend requests waiting on either side.</summary>
public sealed record FriendLists(IReadOnlyList<Friend> Friends, IReadOnlyList<FriendRequest> Requests);

/// <summary>
/// Evnevan social and Evnevan Pro: signing in with Roblox in the browser, the friends lists, a
/// profile and its privacy, the Pro status, and the loop that keeps presence and shared games up
/// to date through <see cref="PresenceSync"/>. Every answer of the service is checked before it
/// is used; the session token is kept in the data directory.
/// </summary>
public sealed class SocialService : IDisposable
{
    /// <summary>
    /// Name of the session file, joined to the full path of DataRoot; it holds one JSON object
    /// whose token property is the bearer, and LoadToken ignores a file over 16384 bytes.
    /// </summary>
    public const string SessionFileName = "social-session.json";
    /// <summary>
    /// One MiB cap on a successful answer body; a larger body makes the buffering step in SendAsync
    /// fail rather than be read.
    /// </summary>
    public const int MaxAnswerBytes = 1048576;

    /// <summary>How often the loop steps when nothing wakes it.</summary>
    public static readonly TimeSpan Tick = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Bounds both opening a connection and each call on the HttpClient; when it expires, SendAsync
    /// reports the cancellation as EvnevanApiException with status 0.
    /// </summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    /// <summary>How long the consent page in the browser is waited for.</summary>
    public static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Roblox's OAuth authorization endpoint, which the browser is sent to with the PKCE challenge
    /// and state.
    /// </summary>
    private const string ConsentPage = "https://apis.roblox.com/oauth/v1/authorize";
    /// <summary>
    /// Used when no valid OAuth client id is configured, and by the static Unavailable answers for
    /// every request they refuse.
    /// </summary>
    private const string UnavailableMessage = "Evnevan social is not available in this build.";
    private const string SignInFirst = "Sign in to Evnevan first.";
    /// <summary>
    /// Thrown by Arguments and by the per-method checks when a request's arguments lack the exact
    /// shape that method expects.
    /// </summary>
    private const string BadArguments = "Unsupported application request arguments.";

    /// <summary>
    /// The request names DispatchAsync answers, compared ordinally so case matters;
    /// UnavailableAsync answers the same names while social is not configured.
    /// </summary>
    public static IReadOnlySet<string> Methods { get; } = FrozenSet.ToFrozenSet(
        ["social_status", "social_sign_in", "social_sign_out", "social_friends", "social_friend_request",
         "social_friend_answer", "social_profile", "social_privacy", "social_games"], StringComparer.Ordinal);

    /// <summary>
    /// The request names DispatchBillingAsync answers, matched ordinally like Methods.
    /// </summary>
    public static IReadOnlySet<string> BillingMethods { get; } = FrozenSet.ToFrozenSet(
        ["billing_status", "billing_checkout", "billing_portal"], StringComparer.Ordinal);

    /// <summary>
    /// The accepted visibility values, checked both on privacy sent by the page (Privacy) and on
    /// the Me the service returns (Checked).
    /// </summary>
    private static readonly FrozenSet<string> Visibilities = FrozenSet.ToFrozenSet(
        ["public", "friends", "private"], StringComparer.Ordinal);

    private readonly SocialServiceOptions options;
    private readonly string origin;
    private readonly HttpClient client;
    private readonly PresenceSync sync;
    private readonly ProfileGamesFile games;
    private readonly string sessionPath;
    /// <summary>
    /// Guards token, me, lists, signedInAt and loop; the code raises events and awaits network
    /// calls only after releasing it.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// A binary signal that holds at most one pending release: Wake releases it and RunAsync waits
    /// on it with Tick as the timeout, so several wakes before the loop looks collapse into one
    /// early step.
    /// </summary>
    private readonly SemaphoreSlim wake = new(0, 1);
    /// <summary>
    /// Lets one sign-in run at a time; a second attempt is refused at once rather than queued.
    /// </summary>
    private readonly SemaphoreSlim signingIn = new(1, 1);
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// The bearer token. Null means signed out, and every read and write of it happens under gate.
    /// </summary>
    private string? token;
    /// <summary>
    /// The last checked view of the signed-in person; it stays null while signed in until
    /// RefreshMeAsync or SignInAsync stores one.
    /// </summary>
    private Me? me;
    /// <summary>
    /// The lists last published, which ListsAsync compares against to decide whether the page gets
    /// a SocialEvent; cleared on each sign-in and sign-out.
    /// </summary>
    private FriendLists? lists;
    /// <summary>
    /// Set only by SignInAsync, so a session restored from the saved token has no sign-in time.
    /// </summary>
    private DateTimeOffset? signedInAt;
    /// <summary>
    /// The background loop, created once by Start.
    /// </summary>
    private Task? loop;

    public SocialService(SocialServiceOptions options)
    {
        this.options = options ?? throw new ArgumentNullException(nameof(options));
        // Refuses any origin ServiceConfig does not accept, so requests never go to a plain-http
        // remote host.
        if (!ServiceConfig.IsApiOrigin(options.ApiOrigin))
            throw new ArgumentException("The Evnevan service must be https://host[:port], or http://127.0.0.1:port for a local server.", nameof(options));
        // SendAsync appends paths such as /v1/me to this string as it is.
        origin = options.ApiOrigin!;
        // No cookies and no redirects: each request carries only the bearer header, and a 3xx
        // answer falls outside the 2xx range and is reported as an error rather than followed.
        client = new HttpClient(new SocketsHttpHandler
        {
            UseCookies = false,
            AllowAutoRedirect = false,
            ConnectTimeout = RequestTimeout,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        }) { Timeout = RequestTimeout };
        sync = new PresenceSync(options.Sources);
        games = new ProfileGamesFile(options.DataRoot);
        sessionPath = Path.Combine(Path.GetFullPath(options.DataRoot), SessionFileName);
        // A saved token makes the service count as signed in at once, before the service has said
        // who it is; me stays null until the loop or a status request fetches it.
        token = LoadToken(sessionPath);
    }

    /// <summary>Signing in or out.</summary>
    public event Action? SessionChanged;

    /// <summary>The Pro status the service reports changed.</summary>
    public event Action? ProChanged;

    /// <summary>The Evnevan session held for a Roblox account began or ended.</summary>
    public event Action? SessionsChanged;

    /// <summary>
    /// Depends only on the token, so it is true while Me is still unknown.
    /// </summary>
    public bool SignedIn
    {
        get { lock (gate) return token is not null; }
    }

    /// <summary>
    /// The Roblox account signed in, with its Pro; when it signed in is known for a sign-in made
    /// since the service started. Null signed out, or until the service has said who it is.
    /// </summary>
    public SignedInAccount? Account
    {
        get { lock (gate) return token is null || me is null ? null : new(me.RobloxUserId, signedInAt, me.Pro); }
    }

    /// <summary>The answer while social is not configured: signed out, and every other request refused.</summary>
    public static Task<object?> UnavailableAsync(string method, JsonElement args) => method == "social_status"
        ? Task.FromResult<object?>(new SocialStatus(false, false, null))
        : Task.FromException<object?>(new InvalidOperationException(UnavailableMessage));

    /// <summary>The billing answer while social is not configured.</summary>
    public static Task<object?> BillingUnavailableAsync(string method, JsonElement args) => method == "billing_status"
        ? Task.FromResult<object?>(new BillingStatus(false, false, ProStatus.None, [], false))
        : Task.FromException<object?>(new InvalidOperationException(UnavailableMessage));

    /// <summary>
    /// Answers one page request by name. Each branch validates the argument object through
    /// Arguments before any network call, so extra, missing or repeated properties are refused. The
    /// friend request and answer branches ignore the service's reply and return freshly fetched
    /// lists.
    /// </summary>
    public async Task<object?> DispatchAsync(string method, JsonElement args, CancellationToken cancellation)
    {
        switch (method)
        {
            case "social_status":
                Arguments(args);
                return await StatusAsync(cancellation);
            case "social_sign_in":
                Arguments(args);
                return await SignInAsync(cancellation);
            case "social_sign_out":
                Arguments(args);
                return await SignOutAsync(cancellation);
            case "social_friends":
                Arguments(args);
                return await ListsAsync(cancellation);
            case "social_friend_request":
                // The argument expression runs first, so a bad id throws ArgumentException before
                // the service is called.
                await SendAsync(HttpMethod.Post, "/v1/friends/requests", new { userId = Id(Arguments(args, "userId")["userId"]) }, cancellation);
                return await ListsAsync(cancellation);
            case "social_friend_answer":
                var answer = Arguments(args, "id", "accept");
                // accept must be a JSON boolean; a string such as "true" or a number is refused.
                if (answer["accept"].ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw new ArgumentException(BadArguments);
                await SendAsync(HttpMethod.Post, "/v1/friends/requests/" + Id(answer["id"]), new { accept = answer["accept"].GetBoolean() }, cancellation);
                return await ListsAsync(cancellation);
            case "social_profile":
                // A looked-up profile is validated and its avatar cached, but it is not stored;
                // only the person's own Me is kept.
                var profile = Read<PublicProfile>(await SendAsync(HttpMethod.Get, "/v1/users/" + Id(Arguments(args, "userId")["userId"]), null, cancellation));
                return await PictureAsync(Checked(profile), cancellation);
            case "social_privacy":
                var privacy = Privacy(Arguments(args, "privacy")["privacy"]);
                // The service answers the PUT with the updated Me, which goes through the same
                // checks and avatar caching as /v1/me before Keep stores it; the page gets the
                // whole status back.
                Keep(await PictureAsync(Checked(Read<Me>(await SendAsync(HttpMethod.Put, "/v1/me/privacy", privacy, cancellation))), cancellation));
                return Status();
            case "social_games":
                // Makes no service call: the choice goes to the local games file, and PresenceSync
                // shares it on a later step.
                return ChooseGames(Arguments(args, "games")["games"]);
            default:
                throw new ArgumentException("Unsupported application request.");
        }
    }

    /// <summary>
    /// Answers the billing requests. open shows a returned https link; when open is null the link
    /// is still validated, but the answer reports opened as false.
    /// </summary>
    public async Task<object?> DispatchBillingAsync(string method, JsonElement args, Action<Uri>? open, CancellationToken cancellation)
    {
        switch (method)
        {
            case "billing_status":
                Arguments(args);
                return await BillingAsync(cancellation);
            case "billing_checkout":
                var plan = Arguments(args, "plan")["plan"];
                // The plan must be a string that SocialJson.IsLine accepts with a 40-character
                // limit; any other JSON kind is refused.
                if (plan.ValueKind != JsonValueKind.String || !SocialJson.IsLine(plan.GetString(), 40)) throw new ArgumentException(BadArguments);
                return new { opened = Open(await SendAsync(HttpMethod.Post, "/v1/billing/checkout", new { plan = plan.GetString() }, cancellation), open) };
            case "billing_portal":
                Arguments(args);
                return new { opened = Open(await SendAsync(HttpMethod.Post, "/v1/billing/portal", null, cancellation), open) };
            default:
                throw new ArgumentException("Unsupported application request.");
        }
    }

    /// <summary>Whether the signed-in account has Evnevan Pro, as the service says now; false signed out.</summary>
    public async Task<bool> IsProAsync(CancellationToken cancellation) =>
        SignedIn && (await BillingAsync(cancellation)).Pro.Active;

    /// <summary>
    /// Which of a Roblox account's friends hold an Evnevan identity; nothing while signed out.
    /// </summary>
    public async Task<IReadOnlyList<EvnevanUserMark>> EvnevanMarksAsync(string userId, IReadOnlyList<string> robloxIds, CancellationToken cancellation)
    {
        // Signed out or asked about nobody, the answer is an empty list with no request made; the
        // id checks run only after this, so bad ids are not reported while signed out.
        if (!SignedIn || robloxIds.Count == 0) return [];
        if (!SocialJson.IsRobloxId(userId) || !robloxIds.All(SocialJson.IsRobloxId))
            throw new ArgumentException("Those are not Roblox ids.");
        // Duplicate ids collapse, and the set itself is sent as robloxUserIds.
        var asked = robloxIds.ToHashSet(StringComparer.Ordinal);
        var answer = Read<MarksAnswer>(await SendAsync(HttpMethod.Post, "/v1/marks", new { userId, robloxUserIds = asked }, cancellation));
        // Every mark must answer one of the asked ids and carry a valid Evnevan id; a single bad
        // entry rejects the whole answer.
        if (answer.Marks is null || answer.Marks.Any(mark => mark is null || !asked.Contains(mark.RobloxUserId) || !SocialJson.IsEvnevanId(mark.UserId)))
            throw Shape();
        return answer.Marks;
    }

    /// <summary>Starts the loop that keeps presence, shared games and the lists up to date.</summary>
    public void Start()
    {
        // The ??= under the lock means repeated calls start the loop only once.
        lock (gate) loop ??= Task.Run(() => RunAsync(stop.Token));
    }

    /// <summary>Something changed that the loop should look at now rather than at its next tick.</summary>
    public void Wake()
    {
        // The count check keeps Release from going past the semaphore's maximum of 1, which would
        // throw SemaphoreFullException; the lock makes the check and the release one step.
        lock (gate) if (wake.CurrentCount == 0) wake.Release();
    }

    /// <summary>The workspace was saved: shared games and flair are looked at again shortly.</summary>
    public void StateSaved() => sync.WorkspaceChanged(DateTimeOffset.UtcNow);

    /// <summary>
    /// Cancels the loop's token and disposes the HttpClient without waiting for the loop to end.
    /// </summary>
    public void Dispose()
    {
        stop.Cancel();
        client.Dispose();
    }

    private async Task RunAsync(CancellationToken cancellation)
    {
        // SyncClient reads the current person anew on every access, so this one instance serves
        // every sign-in the loop sees.
        var connection = new SyncClient(this);
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                // A restored token, or a session whose Me was never fetched, has no me yet; the
                // loop fetches it first, then resets PresenceSync with the current time.
                if (SignedIn && Current() is null)
                {
                    await RefreshMeAsync(cancellation);
                    sync.Reset(DateTimeOffset.UtcNow);
                }
                // Current is read again because a sign-out between the two checks leaves it null,
                // and PresenceSync only steps with a known person.
                if (Current() is not null) await sync.StepAsync(connection, DateTimeOffset.UtcNow, cancellation);
            }
            catch (Exception) when (cancellation.IsCancellationRequested) { break; }
            catch (Exception anomaly) when (anomaly is SocialShapeException or InvalidOperationException)
            {
                // A lost connection or a bad answer: the next tick tries again.
            }
            // Returns when Wake releases the signal or after Tick; a release is consumed here, so
            // the next wait needs a new one.
            try { await wake.WaitAsync(Tick, cancellation); }
            catch (OperationCanceledException) { break; }
        }
    }

    private Me? Current()
    {
        // A leftover me is hidden once the token is gone.
        lock (gate) return token is null ? null : me;
    }

    private SocialStatus Status()
    {
        // The first field is true here, as social is configured; UnavailableAsync reports false.
        lock (gate) return new SocialStatus(true, token is not null, token is null ? null : me);
    }

    private async Task<SocialStatus> StatusAsync(CancellationToken cancellation)
    {
        if (SignedIn)
        {
            // A 401 is swallowed because SendAsync has already dropped the session, so the status
            // returned shows signed out; other errors reach the page.
            try { await RefreshMeAsync(cancellation); }
            catch (EvnevanApiException anomaly) when (anomaly.Status == 401) { }
        }
        return Status();
    }

    /// <summary>
    /// Fetches /v1/me, validates it, caches the avatar and stores the result through Keep.
    /// </summary>
    private async Task RefreshMeAsync(CancellationToken cancellation) =>
        Keep(await PictureAsync(Checked(Read<Me>(await SendAsync(HttpMethod.Get, "/v1/me", null, cancellation))), cancellation));

    /// <summary>Takes the service's view of the person, and tells when Pro changed.</summary>
    private void Keep(Me next)
    {
        bool changed;
        lock (gate)
        {
            // A Me that arrives after sign-out is discarded, so it cannot bring back a session.
            if (token is null) return;
            // The first Me after startup or sign-in never counts as a Pro change, because there is
            // nothing to compare it with.
            changed = me is not null && me.Pro != next.Pro;
            me = next;
        }
        // Raised outside the lock, so handlers may call back into the service.
        if (changed) ProChanged?.Invoke();
    }

    /// <summary>
    /// Roblox's consent in the browser (PKCE, with the answer taken on a loopback address), then
    /// the service trades the code for a session.
    /// </summary>
    private async Task<SocialStatus> SignInAsync(CancellationToken cancellation)
    {
        // With no way to open a browser there is no way to sign in, so the request fails before
        // anything starts.
        var open = options.OpenBrowser
            ?? throw new InvalidOperationException("Signing in opens Roblox in the browser, and no browser may open here.");
        if (!ServiceConfig.IsRobloxOAuthClientId(options.ClientId)) throw new InvalidOperationException(UnavailableMessage);
        // A zero timeout makes WaitAsync return false at once when another sign-in holds the
        // semaphore, so this never blocks.
        if (!await signingIn.WaitAsync(0, cancellation))
            throw new InvalidOperationException("Finish the sign-in already open in the browser first.");
        try
        {
            // 32 random bytes give a 43-character base64url verifier, and 16 bytes give a
            // 22-character state; the S256 challenge is the verifier's SHA-256, also base64url.
            var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
            var state = Base64Url(RandomNumberGenerator.GetBytes(16));
            // The listener binds only on loopback at a port just probed as free; HttpListener
            // prefixes need the trailing slash.
            var redirect = $"http://127.0.0.1:{FreePort()}/";
            using var listener = new HttpListener();
            listener.Prefixes.Add(redirect);
            listener.Start();
            // state and the challenge are base64url, which needs no escaping in a query, and the
            // client id has passed IsRobloxOAuthClientId; only the redirect is escaped.
            open(new Uri(ConsentPage + "?client_id=" + options.ClientId
                + "&redirect_uri=" + Uri.EscapeDataString(redirect)
                + "&scope=openid%20profile&response_type=code&state=" + state
                + "&code_challenge=" + Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
                + "&code_challenge_method=S256"));
            var code = await CodeAsync(listener, state, cancellation);
            // anonymous lets this call go out with no token; if a token is already held, SendAsync
            // still attaches it.
            var signed = Read<SignedIn>(await SendAsync(HttpMethod.Post, "/v1/auth/roblox",
                new { code, codeVerifier = verifier, redirectUri = redirect }, cancellation, anonymous: true));
            // A token outside IsToken's rules, or a missing Me, rejects the sign-in before
            // anything is saved.
            if (!IsToken(signed.Token) || signed.Me is null) throw Shape();
            var own = await PictureAsync(Checked(signed.Me), cancellation);
            // The token reaches disk before memory: if saving throws, the sign-in fails and the
            // state in memory is unchanged.
            SaveToken(signed.Token);
            // Old lists are cleared, so the new account's first load counts as a change and is not
            // compared with another person's lists.
            lock (gate) (token, me, lists, signedInAt) = (signed.Token, own, null, DateTimeOffset.UtcNow);
            sync.Reset(DateTimeOffset.UtcNow);
            // Tells listeners and the page, then wakes the loop so presence starts without waiting
            // a tick.
            Changed();
            Wake();
            return Status();
        }
        finally { signingIn.Release(); }
    }

    /// <summary>Waits for the browser to come back with our state, and answers it.</summary>
    private static async Task<string> CodeAsync(HttpListener listener, string state, CancellationToken cancellation)
    {
        // Linked, so either the caller's cancellation or five minutes ends the wait.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(SignInTimeout);
        while (true)
        {
            HttpListenerContext context;
            // Only the deadline's expiry becomes the timeout message; a cancellation by the caller
            // propagates as a cancellation.
            try { context = await listener.GetContextAsync().WaitAsync(deadline.Token); }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
            { throw new InvalidOperationException("The sign-in in the browser was not finished in time."); }
            var query = context.Request.QueryString;
            // A request on another path or with another state, such as the browser fetching
            // /favicon.ico, gets a 404 and the wait goes on.
            var ours = context.Request.Url?.AbsolutePath == "/" && query["state"] == state;
            var code = ours ? query["code"] : null;
            // Our state with no code, or a code that fails IsLine with a 2048 limit, ends the wait
            // with an error after the tab is told.
            var signed = code is not null && SocialJson.IsLine(code, 2048);
            context.Response.StatusCode = ours ? 200 : 404;
            context.Response.ContentType = "text/plain; charset=utf-8";
            var text = Encoding.UTF8.GetBytes(signed ? "You are signed in to Evnevan. You can close this tab."
                : "Evnevan was not signed in. You can close this tab.");
            // The reply is written before the outcome is acted on, so the browser tab gets a
            // message either way.
            await context.Response.OutputStream.WriteAsync(text, cancellation);
            context.Response.Close();
            if (!ours) continue;
            if (!signed) throw new InvalidOperationException("Roblox did not sign you in.");
            return code!;
        }
    }

    private async Task<SocialStatus> SignOutAsync(CancellationToken cancellation)
    {
        string? bearer;
        // Captured once, so Drop can tell whether this is still the session it ends.
        lock (gate) bearer = token;
        if (bearer is not null)
        {
            // Service errors are ignored so the local sign-out happens even offline; a 401 here
            // already drops the session inside SendAsync, and the Drop below then returns early.
            try { await SendAsync(HttpMethod.Post, "/v1/auth/sign-out", null, cancellation); }
            catch (EvnevanApiException) { }
            Drop(bearer);
        }
        return Status();
    }

    /// <summary>Ends the session held with <paramref name="bearer"/>, unless another replaced it.</summary>
    private void Drop(string bearer)
    {
        lock (gate)
        {
            // A late drop of an old token leaves a newer sign-in's session untouched.
            if (token != bearer) return;
            (token, me, lists, signedInAt) = (null, null, null, null);
        }
        // A file that cannot be deleted does not stop the sign-out in memory.
        try { File.Delete(sessionPath); }
        catch (Exception anomaly) when (anomaly is IOException or UnauthorizedAccessException) { }
        Changed();
    }

    private void Changed()
    {
        // Both events are raised, then the page is sent the new status.
        SessionChanged?.Invoke();
        SessionsChanged?.Invoke();
        options.Post?.Invoke(Status());
    }

    /// <summary>The lists, handed on to the friend-activity toasts; the page hears when they changed.</summary>
    private async Task<FriendLists> ListsAsync(CancellationToken cancellation)
    {
        // Both lists must be present, and each request needs a valid id and a user; any null entry
        // rejects the whole answer.
        var answer = Read<FriendLists>(await SendAsync(HttpMethod.Get, "/v1/friends", null, cancellation));
        if (answer.Friends is null || answer.Requests is null || answer.Requests.Any(request => request is null
            || !SocialJson.IsEvnevanId(request.Id) || request.User is null)) throw Shape();
        var friends = new List<Friend>();
        // Each friend is validated and given its cached avatar in turn, so one bad friend rejects
        // the lists.
        foreach (var friend in answer.Friends) friends.Add(await PictureAsync(Checked(friend ?? throw Shape()), cancellation));
        var requests = new List<FriendRequest>();
        // Only User is replaced; the request's other fields are kept as the service sent them.
        foreach (var request in answer.Requests) requests.Add(request with { User = await PictureAsync(Checked(request.User), cancellation) });
        var shown = new FriendLists(new ReadOnlyCollection<Friend>(friends), new ReadOnlyCollection<FriendRequest>(requests));
        FriendLists? before;
        string? userId;
        lock (gate)
        {
            // Signed out during the fetch: the lists are returned but neither stored nor
            // announced.
            if (token is null) return shown;
            (before, lists, userId) = (lists, shown, me?.Id);
        }
        // FriendsLoaded gets the lists only when the person's id is known.
        if (userId is not null) options.FriendsLoaded?.Invoke(new FriendsSeen(userId, shown.Friends));
        // Compared as serialized JSON because records holding lists compare the list references,
        // not their items; the first load always counts as changed.
        var friendsChanged = before is null || JsonSerializer.Serialize(before.Friends, SocialJson.Options) != JsonSerializer.Serialize(shown.Friends, SocialJson.Options);
        var pending = Pending(shown);
        // Posts only on the first load, on a friend change, or when the incoming count moves; two
        // incoming before and two now with the same friends posts nothing.
        if (friendsChanged || before is null || Pending(before) != pending) options.Post?.Invoke(new SocialEvent(friendsChanged, pending));
        return shown;
    }

    /// <summary>
    /// Counts only incoming requests; outgoing ones do not add to the count shown.
    /// </summary>
    private static int Pending(FriendLists lists) => lists.Requests.Count(request => request.Direction == "incoming");

    private object ChooseGames(JsonElement value)
    {
        // null clears the choice; an array of strings sets it; any other kind, or an array with a
        // non-string item, is refused.
        IReadOnlyList<string>? chosen = value.ValueKind switch
        {
            JsonValueKind.Null => null,
            JsonValueKind.Array when value.EnumerateArray().All(item => item.ValueKind == JsonValueKind.String)
                => value.EnumerateArray().Select(item => item.GetString()!).ToList(),
            _ => throw new ArgumentException(BadArguments),
        };
        // The list shape is checked before the sign-in and Pro checks.
        if (chosen is not null && !ProfileGamesFile.IsChoice(chosen)) throw new ArgumentException("Choose at most 10 games, each once.");
        var own = Current() ?? throw new InvalidOperationException(SignInFirst);
        // Pro is read from the cached Me, so it reflects the last answer the service gave.
        if (!own.Pro) throw new InvalidOperationException("Choosing the games you share is part of Evnevan Pro.");
        games.Write(own.Id, chosen);
        sync.WorkspaceChanged(DateTimeOffset.UtcNow);
        // Returns what the file now reads back for this person, rather than echoing the input.
        return new { games = games.Read(own.Id) };
    }

    private async Task<BillingStatus> BillingAsync(CancellationToken cancellation)
    {
        // Sent anonymously, so billing status also works while signed out.
        var answer = Read<BillingAnswer>(await SendAsync(HttpMethod.Get, "/v1/billing", null, cancellation, anonymous: true));
        if (answer.Pro is null || answer.Plans is null || answer.Plans.Any(plan => plan is null || !SocialJson.IsLine(plan.Plan, 40)
            || !SocialJson.IsLine(plan.Currency, 3) || plan.Amount < 0)) throw Shape();
        // When the service's Pro disagrees with the cached Me, Keep corrects the cache and raises
        // ProChanged: cached false with the service saying active stores true and fires the event.
        if (answer.SignedIn && Current() is { } own && own.Pro != answer.Pro.Active) Keep(own with { Pro = answer.Pro.Active });
        return new BillingStatus(true, answer.SignedIn, answer.Pro, answer.Plans, answer.CanManage);
    }

    /// <summary>Opens the Stripe page the service named, when there is a way to open one.</summary>
    private static bool Open(byte[] answer, Action<Uri>? open)
    {
        var link = Read<LinkAnswer>(answer);
        // Only an absolute https address is accepted; anything else is a bad answer, even when
        // there is no way to open it.
        if (!Uri.TryCreate(link.Url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) throw Shape();
        if (open is null) return false;
        open(uri);
        return true;
    }

    /// <summary>One request to the service, its answer read in full (at most <see cref="MaxAnswerBytes"/>).</summary>
    private async Task<byte[]> SendAsync(HttpMethod method, string path, object? body, CancellationToken cancellation, bool anonymous = false)
    {
        string? bearer;
        lock (gate) bearer = token;
        // Only calls marked anonymous may go out without a token.
        if (bearer is null && !anonymous) throw new InvalidOperationException(SignInFirst);
        using var request = new HttpRequestMessage(method, new Uri(origin + path, UriKind.Absolute));
        // TryAddWithoutValidation keeps header parsing from rejecting the configured agent string.
        request.Headers.TryAddWithoutValidation("User-Agent", options.UserAgent);
        request.Headers.TryAddWithoutValidation("Accept", "application/json");
        if (bearer is not null) request.Headers.Authorization = new("Bearer", bearer);
        if (body is not null) request.Content = JsonContent.Create(body, options: SocialJson.Options);
        int status;
        try
        {
            // ResponseHeadersRead returns once the status is known, so the body of a non-2xx
            // answer is never read.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
            status = (int)response.StatusCode;
            if (status is >= 200 and <= 299)
            {
                // Buffers at most MaxAnswerBytes before the bytes are handed back.
                await response.Content.LoadIntoBufferAsync(MaxAnswerBytes, cancellation);
                return await response.Content.ReadAsByteArrayAsync(cancellation);
            }
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        { throw new EvnevanApiException(0, "The Evnevan service did not answer in time."); }
        catch (Exception anomaly) when (anomaly is HttpRequestException or IOException)
        { throw new EvnevanApiException(0, "Could not reach the Evnevan service."); }
        // A 401 on an authenticated call ends the session; a 401 on an anonymous call made while
        // signed out is an ordinary error.
        if (status == 401 && bearer is not null)
        {
            Drop(bearer);
            throw new EvnevanApiException(status, "Your Evnevan sign-in has ended. Sign in again.");
        }
        // 429 gets its own wording; every other status is reported by number.
        throw new EvnevanApiException(status, status == 429
            ? "The Evnevan service is busy. Try again in a minute." : $"The Evnevan service answered {status}.");
    }

    private static T Read<T>(byte[] bytes) where T : class
    {
        // An answer of JSON null and malformed JSON both become the same shape error.
        try { return JsonSerializer.Deserialize<T>(bytes, SocialJson.Options) ?? throw Shape(); }
        catch (JsonException) { throw Shape(); }
    }

    private static SocialShapeException Shape() => new("The Evnevan service sent an answer Evnevan could not read.");

    /// <summary>A user from the service, refused unless every shown field is what it should be.</summary>
    private static T Checked<T>(T user) where T : UserSummary
    {
        // Every user kind needs a valid Evnevan id and Roblox id, a name and display name that
        // pass IsLine with a 64 limit, and an avatar address, which may be empty.
        if (!SocialJson.IsEvnevanId(user.Id) || !SocialJson.IsRobloxId(user.RobloxUserId)
            || !SocialJson.IsLine(user.Username, 64) || !SocialJson.IsLine(user.DisplayName, 64) || user.AvatarUrl is null)
            throw Shape();
        // Only Friend and PublicProfile carry presence; for other kinds it is null and the
        // presence check is skipped.
        var presence = user switch { Friend friend => friend.Presence, PublicProfile profile => profile.Presence, _ => null };
        // Presence is required for those kinds, and a game, when present, must name a valid
        // universe id.
        if (user is Friend or PublicProfile && (presence is null || !SocialJson.IsLine(presence.State, 20)
            || presence.Game is { } game && !SocialJson.IsRobloxId(game.UniverseId)))
            throw Shape();
        // A public profile also needs flair and a favorites list whose every entry names a valid
        // universe id.
        if (user is PublicProfile shown && (shown.Flair is null || shown.Favorites is null
            || shown.Favorites.Any(favorite => favorite is null || !SocialJson.IsRobloxId(favorite.UniverseId))))
            throw Shape();
        // The person's own Me must carry privacy with one of the known visibilities.
        if (user is Me own && (own.Privacy is null || !Visibilities.Contains(own.Privacy.Visibility)))
            throw Shape();
        return user;
    }

    /// <summary>
    /// The user with their Roblox avatar saved under the public folder and named by the address
    /// the page reads it from; no picture when it cannot be had.
    /// </summary>
    private async Task<T> PictureAsync<T>(T user, CancellationToken cancellation) where T : UserSummary
    {
        // An empty address means no picture and no download.
        var url = user.AvatarUrl;
        var shown = "";
        if (url.Length > 0)
        {
            // The name is the first 16 hex characters of the address's SHA-256, so the same
            // address finds the same file across runs and a changed address gets a new one.
            var name = "avatar-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(url)))[..16];
            var folder = Path.Combine(options.PublicRoot, "social");
            // A copy already saved under any of the three extensions is used before any download,
            // looked for in png, jpg, webp order.
            shown = new[] { ".png", ".jpg", ".webp" }.Select(kind => name + kind)
                .FirstOrDefault(file => File.Exists(Path.Combine(folder, file))) ?? "";
            if (shown.Length == 0 && options.DownloadAvatar is { } download)
            {
                // Any failure except cancellation leaves the user with no picture instead of
                // failing the request.
                try
                {
                    var bytes = await download(url, cancellation);
                    // The format is judged from the bytes, not the address, and bytes in any other
                    // format are not saved.
                    var kind = ImageCache.Detect(bytes) switch
                    {
                        ImageFormat.Png => ".png",
                        ImageFormat.Jpeg => ".jpg",
                        ImageFormat.WebP => ".webp",
                        _ => null,
                    };
                    if (kind is not null)
                    {
                        Directory.CreateDirectory(folder);
                        // Written to a unique temporary file and moved into place, so a reader
                        // never sees a partial image.
                        var temporary = Path.Combine(folder, name + "." + Guid.NewGuid().ToString("N") + ".tmp");
                        await File.WriteAllBytesAsync(temporary, bytes, cancellation);
                        File.Move(temporary, Path.Combine(folder, name + kind), overwrite: true);
                        shown = name + kind;
                    }
                }
                catch (Exception anomaly) when (anomaly is not OperationCanceledException) { }
            }
            // The page's address is CacheBaseUrl followed by "social/" and the file name.
            if (shown.Length > 0) shown = options.CacheBaseUrl + "social/" + shown;
        }
        // with on a record copies its runtime type, so the result cast back to T holds for Me,
        // Friend and PublicProfile alike.
        return (T)((UserSummary)user with { AvatarUrl = shown });
    }

    private static Privacy Privacy(JsonElement value)
    {
        Privacy? privacy;
        // A non-object value or JSON that does not fit Privacy both count as no privacy.
        try { privacy = value.ValueKind == JsonValueKind.Object ? value.Deserialize<Privacy>(SocialJson.Options) : null; }
        catch (JsonException) { privacy = null; }
        // The object must have exactly four properties, and the visibility must be one of the
        // known values.
        if (privacy is null || privacy.Visibility is null || !Visibilities.Contains(privacy.Visibility)
            || value.EnumerateObject().Count() != 4)
            throw new ArgumentException("Send the privacy as visibility and the three switches.");
        return privacy;
    }

    /// <summary>
    /// Only a JSON string that passes IsEvnevanId is accepted, so it can safely form part of a
    /// path.
    /// </summary>
    private static string Id(JsonElement value) =>
        value.ValueKind == JsonValueKind.String && SocialJson.IsEvnevanId(value.GetString())
            ? value.GetString()! : throw new ArgumentException("That is not an Evnevan id.");

    /// <summary>The arguments, which must be an object with exactly the named properties.</summary>
    private static Dictionary<string, JsonElement> Arguments(JsonElement args, params string[] names)
    {
        // Anything but an object is refused, even for methods that take no arguments, which must
        // send {}.
        if (args.ValueKind != JsonValueKind.Object) throw new ArgumentException(BadArguments);
        var found = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var property in args.EnumerateObject())
            if (!found.TryAdd(property.Name, property.Value)) throw new ArgumentException(BadArguments);
        // The property count must match and each name must be present, so extra properties fail as
        // well.
        if (found.Count != names.Length || !names.All(found.ContainsKey)) throw new ArgumentException(BadArguments);
        return found;
    }

    /// <summary>
    /// Accepts 16 to 4096 characters of printable ASCII with no spaces or controls.
    /// </summary>
    private static bool IsToken(string? value) =>
        value is { Length: >= 16 and <= 4096 } && value.All(ch => ch is > ' ' and < '\u007f');

    private static string? LoadToken(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // A missing or oversized file counts as no session, and the file is not read.
            if (!info.Exists || info.Length > 16384) return null;
            var saved = JsonNode.Parse(File.ReadAllText(path))?["token"];
            // The token must be a JSON string that passes IsToken; anything else, or a read or
            // parse error below, means no session.
            return saved is JsonValue value && value.TryGetValue(out string? text) && IsToken(text) ? text : null;
        }
        catch (Exception anomaly) when (anomaly is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        { return null; }
    }

    private void SaveToken(string value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(sessionPath)!);
        // The temporary file sits beside the session file, so the move replaces it in one step.
        var temporary = sessionPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, new JsonObject { ["token"] = value }.ToJsonString());
            // If writing or moving throws, finally removes the leftover temporary file and the old
            // session file stays.
            File.Move(temporary, sessionPath, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Base64url without padding, as PKCE and the state parameter use.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static int FreePort()
    {
        // Port 0 makes the system choose a free loopback port; the probe is released on return so
        // HttpListener can bind it.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>
    /// The shape of the /v1/marks answer.
    /// </summary>
    private sealed record MarksAnswer(IReadOnlyList<EvnevanUserMark> Marks);

    /// <summary>
    /// The shape of the checkout and portal answers.
    /// </summary>
    private sealed record LinkAnswer(string Url);

    /// <summary>The connection <see cref="PresenceSync"/> drives: the signed-in person's service calls.</summary>
    private sealed class SyncClient(SocialService service) : ISyncClient
    {
        /// <summary>
        /// Reads the current person on each use and throws InvalidOperationException once signed
        /// out, which RunAsync treats as a step to try again.
        /// </summary>
        private Me Me => service.Current() ?? throw new InvalidOperationException(SignInFirst);

        public Privacy Privacy => Me.Privacy;

        public Flair Flair => Me.Flair;

        public bool Pro => Me.Pro;

        /// <summary>
        /// The choice saved in the games file for the current person's id.
        /// </summary>
        public IReadOnlyList<string>? ChosenGames => service.games.Read(Me.Id);

        public async Task PostPresenceAsync(PresenceBeat beat, CancellationToken cancellation) =>
            await service.SendAsync(HttpMethod.Post, "/v1/presence", beat, cancellation);

        public async Task PutGamesAsync(SharedGames games, CancellationToken cancellation) =>
            await service.SendAsync(HttpMethod.Put, "/v1/me/games", games, cancellation);

        public async Task UpdateFlairAsync(Flair flair, CancellationToken cancellation)
        {
            await service.SendAsync(HttpMethod.Put, "/v1/me/flair", new { flair }, cancellation);
            // After the service accepts the flair, the cached Me is updated; Keep ignores it if
            // the session ended meanwhile.
            if (service.Current() is { } own) service.Keep(own with { Flair = flair });
        }

        /// <summary>
        /// Sends the page the current status when PresenceSync reports that sharing changed.
        /// </summary>
        public void SharingChanged() => service.options.Post?.Invoke(service.Status());

        public async Task RefreshListsAsync(CancellationToken cancellation)
        {
            // Refreshes Me before the lists, so the friend lists are announced under the current
            // id.
            await service.RefreshMeAsync(cancellation);
            await service.ListsAsync(cancellation);
        }

        public async Task WatchFriendsAsync(CancellationToken cancellation) => await service.ListsAsync(cancellation);
    }
}
