namespace Evnevan.Core.Activity;

/// <summary>
/// What the Roblox Player does on this PC, read from its logs and processes: the session
/// being played and the last one that ended, the server joined, whether a client runs, and
/// the time played per game. Ended sessions are kept in the <see cref="SessionStore"/> under
/// the data root.
/// </summary>
public sealed class ActivityService
{
    /// <summary>How often the logs and processes are looked at.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    private readonly object gate = new();
    private readonly ActivityTracker tracker = new();
    private readonly SessionStore store;
    private readonly RobloxLogWatcher watcher;
    private readonly RobloxPresence presence;
    private readonly Func<DateTimeOffset> clock;
    private readonly List<Action> pending = [];
    private Session? ended;
    private ServerSeen? server;
    private bool running;
    private volatile bool live;
    private DateTimeOffset? polledAt;

    /// <summary>
    /// Follows the Player logs under <paramref name="logRoots"/> written since the sessions'
    /// cutoff, and judges whether a client runs through <paramref name="presence"/>, which is
    /// told whether a session is live.
    /// </summary>
    public ActivityService(string dataRoot, IReadOnlyList<string> logRoots, RobloxPresence presence,
        Func<DateTimeOffset>? clock = null)
    {
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        store = new SessionStore(dataRoot, this.clock);
        watcher = new RobloxLogWatcher(logRoots, store.IgnoreBefore);
        this.presence = presence;
        tracker.SessionStarted += _ => pending.Add(RaiseChanged);
        tracker.SessionUpdated += _ => pending.Add(RaiseChanged);
        tracker.SessionEnded += session =>
        {
            store.Add(session);
            // Logs are read in no set order, so the session that ended last is kept.
            var done = session.ToSession();
            if (ended is null || string.CompareOrdinal(done.EndedAt, ended.EndedAt) >= 0) ended = done;
            pending.Add(RaiseChanged);
        };
        tracker.AccountSeen += (userId, at) => pending.Add(() => AccountSeen?.Invoke(userId, at));
        presence.FollowSessions(() => live);
    }

    /// <summary>Raised with a Roblox account the logs show playing, and when.</summary>
    public event Action<string, DateTimeOffset>? AccountSeen;

    /// <summary>Raised when a session starts, changes or ends, and when a client starts or stops.</summary>
    public event Action<CurrentActivity>? Changed;
    /// <summary>Raised when the server of the session being played changes; null when there is none.</summary>
    public event Action<ServerSeen?>? ServerChanged;
    /// <summary>Raised when a client starts or stops running.</summary>
    public event Action<bool>? RunningChanged;

    /// <summary>Polls every <see cref="PollInterval"/> until <paramref name="lifetime"/> ends.</summary>
    public void Start(CancellationToken lifetime) => _ = Task.Run(async () =>
    {
        using var timer = new PeriodicTimer(PollInterval);
        do
        {
            try { Poll(); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException) { }
        }
        while (await timer.WaitForNextTickAsync(lifetime).ConfigureAwait(false));
    }, lifetime);

    /// <summary>
    /// Reads what the logs gained, looks at the processes, and raises the events for what changed.
    /// </summary>
    public void Poll()
    {
        Action[] raise;
        lock (gate)
        {
            var now = clock();
            // A poll that came far later than due means the PC slept in between.
            if (polledAt is { } last) tracker.Slept(last, now);
            polledAt = now;
            watcher.Poll(tracker.Feed, tracker.ProcessExited);
            live = tracker.Open.Count > 0;
            var seen = CurrentServer();
            if (seen != server)
            {
                server = seen;
                pending.Add(() => ServerChanged?.Invoke(seen));
            }
            var up = presence.Look().Running;
            if (up != running)
            {
                running = up;
                pending.Add(RaiseChanged);
                pending.Add(() => RunningChanged?.Invoke(up));
            }
            raise = [.. pending.Distinct()];
            pending.Clear();
        }
        foreach (var action in raise) action();
    }

    /// <summary>Whether a client runs, and the session being played, or else the last one that ended.</summary>
    public CurrentActivity Status()
    {
        lock (gate)
            return new(running, Playing()?.ToSession() ?? ended);
    }

    /// <summary>The server of the session being played, or null.</summary>
    public ServerSeen? Server()
    {
        lock (gate) return server;
    }

    /// <summary>The logs being followed right now.</summary>
    public IReadOnlyCollection<string> TailedLogs()
    {
        lock (gate) return watcher.Tailed;
    }

    /// <summary>
    /// The time played per game and in total, from the kept sessions and the one being played
    /// (counted up to <paramref name="now"/>); only <paramref name="userId"/>'s when one is given.
    /// The totals are whole-time sums, so they come out the same in every <paramref name="zone"/>.
    /// </summary>
    public PlaytimeStats Stats(DateTimeOffset now, TimeZoneInfo zone, string? userId = null)
    {
        List<TrackedSession> sessions;
        lock (gate)
            sessions = [.. store.All(), .. tracker.Open.Select(open => open with { EndedAt = now })];
        var counted = sessions.Where(session => session.StartedAt <= now
            && (userId is null || session.UserId == userId)).ToArray();
        var games = counted
            .Where(session => session.UniverseId is not null)
            .GroupBy(session => session.UniverseId!, StringComparer.Ordinal)
            .Select(game => new GamePlaytime(game.Key, game.Sum(session => session.Seconds),
                LogLine.FormatUtc(game.Max(session => session.EndedAt!.Value))))
            .ToArray();
        return new PlaytimeStats(games, counted.Sum(session => session.Seconds));
    }

    private void RaiseChanged() => Changed?.Invoke(Status());

    // The open session that started last.
    private TrackedSession? Playing() => tracker.Open.MaxBy(session => session.StartedAt);

    private ServerSeen? CurrentServer() =>
        Playing() is { } session && tracker.ServerOf(session.Id) is { } gameServer
            ? new ServerSeen(session.Id, session.PlaceId!, session.UniverseId!, gameServer)
            : null;
}
