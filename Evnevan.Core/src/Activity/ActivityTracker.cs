/*
 * Turns each game client log's lines into tracked sessions, raising started, updated and ended
 * events as joins, connections, teleports, leaves and teardowns are seen. The tracker keeps one
 * state machine per log path, created on the first line fed for it and removed when that log's
 * process exits. Each log's lines must be fed in time order, because every window is only checked
 * when a later line arrives. A recorded sleep or a changed process start counts as a gap: the open
 * session closes at its last known moment and, if the player was still connected, reopens at the
 * next line.
 */
namespace Evnevan.Core.Activity;
public sealed partial class ActivityTracker
{
    /// <summary>
    /// All windows below are compared against the UTC stamps of incoming lines, so they only elapse
    /// when a later line arrives.
    /// </summary>
    public static readonly TimeSpan ConnectFallback = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan JoinTimeout = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan TeleportWindow = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan LeaveWindow = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan CanaryWindow = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan SleepGap = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan SleepEdge = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Only the newest 32 sleep periods are kept; Slept drops the oldest when one more is added.
    /// </summary>
    private const int MaxSleeps = 32;
    /// <summary>
    /// Keyed by log path ignoring case, so paths that differ only by case share one machine.
    /// </summary>
    private readonly Dictionary<string, Machine> machines = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(DateTimeOffset From, DateTimeOffset Until)> sleeps = [];
    public event Action<TrackedSession>? SessionStarted;
    public event Action<TrackedSession>? SessionUpdated;
    public event Action<TrackedSession>? SessionEnded;
    public event Action<string, string>? FormatDrift;
    public event Action<string, DateTimeOffset>? AccountSeen;
    /// <summary>
    /// Snapshot of each machine's open session; machines with none are skipped.
    /// </summary>
    public IReadOnlyList<TrackedSession> Open =>
        machines.Values.Select(machine => machine.Open).OfType<TrackedSession>().ToArray();
    /// <summary>
    /// Returns null unless the matching session is connected, not mid-teleport and not leaving; see
    /// Machine.Server.
    /// </summary>
    public GameServer? ServerOf(string sessionId) =>
        machines.Values.FirstOrDefault(machine => machine.Open?.Id == sessionId)?.Server;
    public void Feed(string log, LogLine line)
    {
        if (!machines.TryGetValue(log, out var machine))
            machines[log] = machine = new(this, log, Path.GetFileName(log));
        machine.Feed(line);
    }
    public void ProcessExited(string log)
    {
        if (!machines.Remove(log, out var machine))
            return;
        machine.Exit();
    }
    /// <summary>
    /// Drops every machine without ending its session, so no SessionEnded event is raised for
    /// sessions open at that moment.
    /// </summary>
    public void Clear()
        => machines.Clear();
    public void Slept(DateTimeOffset from, DateTimeOffset until)
    {
        // Periods shorter than SleepGap are ignored; a 45-second sleep is not recorded.
        if (until - from < SleepGap)
            return;
        sleeps.Add((from, until));
        if (sleeps.Count > MaxSleeps)
            sleeps.RemoveAt(0);
    }
    /// <summary>
    /// A silence counts as sleep when it lasts at least SleepGap and a recorded sleep began no more
    /// than SleepEdge after the last line and ended no more than SleepEdge before the next.
    /// Example: last 10:00:00, sleep 10:00:20 to 10:05:00, next 10:04:40 qualifies, since 10:00:00
    /// &lt;= 10:00:50 and 10:04:40 &gt;= 10:04:30.
    /// </summary>
    private bool SilentAcrossSleep(DateTimeOffset last, DateTimeOffset next)
        => next - last >= SleepGap && sleeps.Exists(sleep => last <= sleep.From + SleepEdge && next >= sleep.Until - SleepEdge);
    /// <summary>
    /// Carries what is needed to reopen a session that was still connected when a gap was detected.
    /// </summary>
    private readonly record struct GameAcrossGap(string PlaceId, string? UniverseId, string? UserId, bool Teleporting);
    /// <summary>
    /// One join attempt; ConnectedAt stays null until a connection line or the connect fallback
    /// sets it.
    /// </summary>
    private sealed class Leg(string jobId, string placeId, DateTimeOffset joinedAt)
    {
        public string JobId { get; } = jobId;
        public string PlaceId { get; } = placeId;
        public string? UniverseId { get; set; }
        public string? UserId { get; set; }
        public DateTimeOffset JoinedAt { get; } = joinedAt;
        public DateTimeOffset? ConnectedAt { get; set; }
        public GameServer? Server { get; set; }
    }
    private sealed partial class Machine(ActivityTracker owner, string log, string logFile)
    {
        private TrackedSession? visit;
        private Leg? leg;
        /// <summary>
        /// Set when a Join arrives during a teleport; the old visit stays open until Connect,
        /// LoadTime or the TeleportWindow timeout decides whether it continues.
        /// </summary>
        private DateTimeOffset? transitSince;
        /// <summary>
        /// Set by any network-related line and not cleared afterwards; it switches Timeouts from
        /// the connect fallback to the join timeout and makes Leave wait instead of ending at once.
        /// </summary>
        private bool sawNetwork;
        private bool teleporting;
        /// <summary>
        /// Time of a Left line on a connected leg; the visit ends there after LeaveWindow or at the
        /// next Join.
        /// </summary>
        private DateTimeOffset? leftAt;
        private DateTimeOffset? tearingDownAt;
        private DateTimeOffset? lastLine;
        private DateTimeOffset? lastJoin;
        private DateTimeOffset? processStart;
        /// <summary>
        /// Armed by a play-stage line far from any join; if nothing clears it within CanaryWindow,
        /// FormatDrift is raised and canaryTripped then stops further reports for this log.
        /// </summary>
        private (DateTimeOffset At, string Kind)? canary;
        private bool canaryTripped;
        public TrackedSession? Open =>
            visit;
        public GameServer? Server =>
            visit is not null && transitSince is null && leftAt is null &&
            leg is { ConnectedAt: not null }
                ? leg.Server
                : null;
        public void Feed(LogLine line)
        {
            var at = line.Utc;
            var started = line.ProcessStart;
            // The gap check runs before processStart and lastLine are updated, because Moved and
            // SilentAcrossSleep compare against the previous values.
            GameAcrossGap? game = lastLine is { } last && (Moved(started) || owner.SilentAcrossSleep(last, at))
                ? Gap(last, at)
                : null;
            if (started is not null)
                processStart = started;
            lastLine = at;
            // Expired windows are handled before this line changes state, so they end sessions at
            // their own recorded times.
            Timeouts(at);
            var parsed = LogLineParser.Read(line);
            switch (parsed.Kind)
            {
                case LineKind.Join:
                    Join(at, parsed.JobId!, parsed.PlaceId!);
                    break;
                case LineKind.JoinLoadTime:
                    LoadTime(parsed.PlaceId!, parsed.UniverseId, parsed.UserId, at);
                    break;
                case LineKind.Network:
                    sawNetwork = true;
                    break;
                case LineKind.Server:
                    sawNetwork = true;
                    if (leg is not null)
                        leg.Server = parsed.Server;
                    break;
                case LineKind.Connected:
                    sawNetwork = true;
                    if (leg is not null && leg.Server is null && parsed.Server is not null)
                        leg.Server = parsed.Server;
                    if (leg is { ConnectedAt: null })
                        Connect(at);
                    break;
                case LineKind.Disconnected:
                    sawNetwork = true;
                    Disconnect(at);
                    break;
                case LineKind.Left:
                    Leave(at);
                    break;
                // A teleport line only counts on a connected leg that has not left.
                case LineKind.Teleport when leg?.ConnectedAt is not null && leftAt is null:
                    teleporting = true;
                    break;
                case LineKind.TearingDown:
                    // Only the first teardown since the last Join is kept.
                    tearingDownAt ??= at;
                    break;
                case LineKind.PlayStage:
                    PlayStage(at, parsed.Text!);
                    break;
            }
            // Resuming runs after the line is handled, so a Join, Left or teardown on this same
            // line prevents the reopen.
            if (game is { } value)
                GoOn(at, value);
        }
        public void Exit()
        {
            leg = null;
            if (visit is null)
                return;
            // The end time falls back in order: teleport start, leave time, teardown within the
            // session, last line, then the start itself.
            End(transitSince ?? leftAt ?? TornDown() ?? lastLine ?? visit.StartedAt);
        }
        /// <summary>
        /// A process start that differs from the previous one by at least SleepGap, in either
        /// direction, counts as a gap.
        /// </summary>
        private bool Moved(DateTimeOffset? started) =>
            started is { } at && processStart is { } was && (at - was).Duration() >= SleepGap;
        private GameAcrossGap? Gap(DateTimeOffset last, DateTimeOffset next)
        {
            canary = null;
            // A join still waiting to connect gets its clock restarted at the line after the gap,
            // so the silence cannot trip ConnectFallback or JoinTimeout.
            if (leg is { ConnectedAt: null } stale)
                leg = new(stale.JobId, stale.PlaceId, next) { UniverseId = stale.UniverseId, UserId = stale.UserId };
            if (visit is null)
                return null;
            var tornDown = TornDown();
            // Only a session that is still connected, not leaving, not in transit and not torn
            // down is carried across the gap.
            GameAcrossGap? game = tornDown is null && leg is { ConnectedAt: not null } && leftAt is null && transitSince is null
                ? new GameAcrossGap(visit.PlaceId, visit.UniverseId, visit.UserId, teleporting)
                : null;
            End(transitSince ?? leftAt ?? tornDown ?? last);
            // A connected leg that will not be resumed is dropped.
            if (game is null && leg?.ConnectedAt is not null)
                leg = null;
            teleporting = false;
            return game;
        }
        private void GoOn(DateTimeOffset at, GameAcrossGap game)
        {
            // Reopen only if no session has started since, and the leg is still connected, not
            // left, and not torn down at or after this line.
            if (visit is not null ||
                leg is not { ConnectedAt: not null } || leftAt is not null || tearingDownAt is { } tore && tore >= at)
                return;
            // The resumed session starts at the first line after the gap, and its id is built from
            // that time.
            visit = new TrackedSession(
                TrackedSession.MakeId(logFile, leg.JobId, at),
                logFile,
                leg.JobId,
                at,
                game.PlaceId,
                game.UniverseId ?? leg.UniverseId,
                at,
                null) { UserId = game.UserId ?? leg.UserId };
            teleporting |= game.Teleporting;
            owner.SessionStarted?.Invoke(visit);
        }
        private DateTimeOffset? TornDown() =>
            tearingDownAt is { } tore && visit is { } session && tore >= session.StartedAt ? tore : null;
        private void Timeouts(DateTimeOffset at)
        {
            if (leg is { ConnectedAt: null } pending)
            {
                // Without any network lines, a join older than ConnectFallback is treated as
                // connected at its join time; once network lines have been seen, a join still
                // unconnected after JoinTimeout is abandoned.
                var waited = at - pending.JoinedAt;
                if (!sawNetwork && waited > ConnectFallback)
                    Connect(pending.JoinedAt);
                else if (sawNetwork && waited > JoinTimeout)
                    leg = null;
            }
            // A teleport with no connected new leg after TeleportWindow ends the visit at the
            // moment transit began.
            if (transitSince is { } transit && leg is not { ConnectedAt: not null } && at - transit > TeleportWindow)
                End(transit);
            // A leave becomes final after LeaveWindow; Left at 12:00:00 ends the visit at 12:00:00
            // on the first line later than 12:00:05.
            if (leftAt is { } gone && leg is { ConnectedAt: not null } && at - gone > LeaveWindow)
            {
                leg = null;
                End(gone);
            }
            if (canary is { } waiting && at - waiting.At >= CanaryWindow)
            {
                canary = null;
                canaryTripped = true;
                owner.FormatDrift?.Invoke(log, waiting.Kind);
            }
        }
        private void Join(DateTimeOffset at, string jobId, string placeId)
        {
            lastJoin = at;
            canary = null;
            // If the previous leg had connected, a teleporting Join keeps the visit open in
            // transit; any other Join ends it at the leave time or now.
            if (leg is { ConnectedAt: not null })
            {
                if (teleporting)
                    transitSince = at;
                else
                    End(leftAt ?? at);
            }
            leg = new(jobId, placeId, at);
            teleporting = false;
            leftAt = null;
            tearingDownAt = null;
        }
        private void LoadTime(string placeId, string? universeId, string? userId, DateTimeOffset at)
        {
            if (userId is not null)
                owner.AccountSeen?.Invoke(userId, at);
            // Universe and user are copied only once, and only onto the leg for the same place.
            if (leg is null || leg.PlaceId != placeId || leg.UniverseId is not null)
                return;
            leg.UniverseId = universeId;
            leg.UserId = userId;
            if (visit is null)
                return;
            // While in transit and not yet connected, a different universe ends the old visit at
            // the transit start; the same universe keeps it waiting for Connect.
            if (transitSince is { } waiting)
            {
                if (leg.ConnectedAt is null)
                {
                    if (visit.UniverseId != universeId)
                        End(waiting);
                    return;
                }
            }
            // A visit already open for this leg's job receives the universe it lacked, and an
            // update event is raised.
            if (leg.ConnectedAt is not null && visit.UniverseId is null && visit.JobId == leg.JobId)
            {
                visit = visit with { UniverseId = universeId, UserId = visit.UserId ?? userId };
                owner.SessionUpdated?.Invoke(visit);
            }
        }
        private void Connect(DateTimeOffset at)
        {
            // Callers only reach this with a leg present.
            var current = leg!;
            current.ConnectedAt = at;
            // A teleport that lands in the same universe continues the existing visit instead of
            // starting a new one.
            if (visit is not null && transitSince is not null && current.UniverseId is not null &&
                current.UniverseId == visit.UniverseId)
            {
                transitSince = null;
                return;
            }
            if (visit is not null)
                End(transitSince ?? at);
            // The new session is stamped with the leg's join time and this connect time, and its
            // id is built from the log file, job and join time.
            visit = new TrackedSession(
                TrackedSession.MakeId(logFile, current.JobId, current.JoinedAt),
                logFile,
                current.JobId,
                current.JoinedAt,
                current.PlaceId,
                current.UniverseId,
                at,
                null) { UserId = current.UserId };
            owner.SessionStarted?.Invoke(visit);
        }
        private void Leave(DateTimeOffset at)
        {
            teleporting = false;
            // An unconnected join is discarded on leave; with no leg left, only a pending teleport
            // can still end.
            if (leg is { ConnectedAt: null })
                leg = null;
            if (leg is null)
            {
                if (transitSince is { } transit)
                    End(transit);
                return;
            }
            // With no network lines seen, the visit ends at once; otherwise the leave is held for
            // LeaveWindow or the next Join.
            if (!sawNetwork)
            {
                leg = null;
                End(at);
                return;
            }
            leftAt = at;
        }
        private void PlayStage(DateTimeOffset at, string kind)
        {
            // Play stages within CanaryWindow of the last join do not arm the canary, and only one
            // canary is pending at a time.
            if (canaryTripped || canary is not null || lastJoin is { } last && at - last <= CanaryWindow)
                return;
            canary = (at, kind);
        }
        private void End(DateTimeOffset at)
        {
            var session = visit;
            // Transit and leave markers are cleared even when no visit is open.
            visit = null;
            transitSince = null;
            leftAt = null;
            if (session is null)
                return;
            // The end time is clamped to the start; a start of 12:00:10 with an end of 12:00:05 is
            // reported as 12:00:10.
            owner.SessionEnded?.Invoke(session with { EndedAt = at < session.StartedAt ? session.StartedAt : at });
        }
    }
}
