using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evnevan.Core.Games;

namespace Evnevan.Core.Market;

/// <summary>Groups and game owners for the market: a group's name and emblem, and who owns a
/// game. Both are bounded and remembered — freshness, a cap on how many groups are held — so a
/// day of browsing never turns into a day of requests.</summary>
public sealed class GroupService
{
    /// <summary>
    /// Bounds the remembered profiles. Keep drops the entries fetched longest ago beyond this, so
    /// 301 held groups lose exactly one.
    /// </summary>
    public const int MaxGroups = 300;
    public const int MaxUniverses = 100;
    public const string UniversesMessage = "Send a list of at most 100 universe ids.";
    public static readonly TimeSpan Freshness = TimeSpan.FromHours(24);
    public static readonly TimeSpan StaleLimit = TimeSpan.FromDays(7);
    public static readonly TimeSpan MissingFreshness = TimeSpan.FromHours(1);
    public static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(10);
    private readonly RobloxMarketApi api;
    private readonly MarketService market;
    private readonly CancellationToken lifetime;
    private readonly GamesClock clock;
    private Task worker;
    private readonly object gate = new();
    private readonly Dictionary<string, (DateTimeOffset Fetched, GroupInfo Info)> groups = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (DateTimeOffset Fetched, MarketCreator Creator)> creators = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> failed = new(StringComparer.Ordinal);
    private readonly Queue<string> queue = new();
    /// <summary>
    /// Mirrors queue so a group is never queued twice. An entry leaves both together, under gate.
    /// </summary>
    private readonly HashSet<string> queued = new(StringComparer.Ordinal);

    public GroupService(RobloxMarketApi api, MarketService market, CancellationToken lifetime, GamesClock? clock = null)
    {
        this.api = api;
        this.market = market ?? throw new ArgumentNullException(nameof(market));
        this.lifetime = lifetime;
        this.clock = clock ?? GamesClock.Real;
    }

    /// <summary>Raised with the ids of groups whose profile has just arrived.</summary>
    public event Action<IReadOnlyList<string>> Changed;

    /// <summary>A group's profile and emblem.</summary>
    public async Task<GroupInfo> Get(string groupId, CancellationToken cancellation)
    {
        if (!MarketService.CanAskAbout(groupId))
        {
            throw new ArgumentException("Not a group id.", nameof(groupId));
        }
        lock (gate)
        {
            if (groups.TryGetValue(groupId, out var held) && Fresh(held.Fetched, clock.UtcNow, Freshness))
            {
                // Freshness is judged by age, not by whether an image happens to be on disk yet:
                // a group whose emblem Roblox has nothing for is just as current as any other.
                return Dressed(held.Info);
            }
        }
        GroupInfo info;
        try
        {
            // Fetched outside the lock, so gate is never held across an await.
            info = await api.GroupAsync(groupId, Timeout.InfiniteTimeSpan, cancellation);
        }
        catch (RobloxApiException exception) when (exception.StatusCode != 429)
        {
            // A group that does not exist, or has been taken down, never will: remembering that
            // is what keeps a card from asking about it again all afternoon. A limit is pressure
            // and earns nothing by being written down.
            lock (gate) failed[groupId] = clock.UtcNow;
            throw;
        }
        Keep(groupId, info);
        RaiseChanged([groupId]);
        return Dressed(info);
    }

    /// <summary>Who owns these games. Owners already remembered, and still fresh, cost nothing
    /// at all; the groups among them are fetched in the background.</summary>
    public async Task<GameGroups> ForGames(IReadOnlyList<string> universeIds, CancellationToken cancellation)
    {
        // A null list, more than 100 ids, or any malformed id rejects the whole call before
        // anything is fetched.
        if (universeIds == null || universeIds.Count > MaxUniverses || universeIds.Any(id => !GameIds.IsUniverseId(id)))
        {
            throw new ArgumentException(UniversesMessage, nameof(universeIds));
        }
        var result = new GameGroups();
        var now = clock.UtcNow;
        List<string> stale;
        lock (gate)
        {
            // Every id is judged against one captured now, so a clock tick cannot split the list.
            stale = universeIds.Where(id => !creators.TryGetValue(id, out var held) || !Fresh(held.Fetched, now, Freshness)).ToList();
        }
        if (stale.Count > 0)
        {
            var fetched = await market.Owners(stale, cancellation);
            lock (gate)
            {
                foreach (var (universe, creator) in fetched)
                {
                    // Stamped with the time from before the request, so freshness counts from when
                    // the ask began. Universes the market returns nothing for stay absent and are
                    // asked about again on the next call.
                    creators[universe] = (now, creator);
                }
            }
        }
        var groupIds = new List<string>();
        lock (gate)
        {
            foreach (var universe in universeIds)
            {
                var owner = creators.TryGetValue(universe, out var held) ? held.Creator : null;
                result.Creators[universe] = owner;
                // Contains keeps each group once, in first-seen order. There are at most 100
                // owners, so the linear check stays cheap.
                if (owner != null && owner.IsGroup && !groupIds.Contains(owner.CreatorId))
                {
                    groupIds.Add(owner.CreatorId);
                }
            }
            // And the group pages themselves: names over owner ids and emblems. Changed joins
            // them in when they land.
            foreach (var id in groupIds)
            {
                if (!groups.TryGetValue(id, out var held) || !Fresh(held.Fetched, now, Freshness))
                {
                    Enqueue(id);
                }
            }
            StartWorker();
        }
        // A creator's emblem is the same place the Creator Store looks, keyed the same way.
        if (groupIds.Count > 0)
        {
            market.RequestImages(groupIds.Select(id => "group-" + id).ToList());
        }
        return result;
    }

    /// <summary>Resolves when nothing is still on its way.</summary>
    public async Task SettledAsync(TimeSpan budget)
    {
        // The budget runs on the real clock, not GamesClock, so a clock that never advances still
        // times out.
        var until = DateTime.UtcNow + budget;
        while (true)
        {
            lock (gate)
            {
                // Settled needs both an empty queue and a finished worker, because the head entry
                // stays queued while its fetch is in flight.
                if (queue.Count == 0 && (worker == null || worker.IsCompleted))
                {
                    break;
                }
            }
            if (DateTime.UtcNow > until)
            {
                throw new TimeoutException("Groups are still on their way.");
            }
            await Task.Delay(10);
        }
    }

    private void Keep(string groupId, GroupInfo info)
    {
        lock (gate)
        {
            groups[groupId] = (clock.UtcNow, info);
            // A success clears the failure mark, so the retry window no longer holds this group
            // back.
            failed.Remove(groupId);
            if (groups.Count > MaxGroups)
            {
                var excess = groups.Count - MaxGroups;
                foreach (var stale in groups.OrderBy(pair => pair.Value.Fetched).Take(excess).Select(pair => pair.Key).ToList())
                {
                    groups.Remove(stale);
                }
            }
        }
        // A null profile is still remembered as fresh, but no emblem is asked for.
        if (info != null)
        {
            market.RequestImages(["group-" + groupId]);
        }
    }

    private void Enqueue(string groupId)
    {
        // Callers hold gate. Without an api nothing is ever queued, and ForGames returns owners
        // only.
        if (api == null || queued.Contains(groupId))
        {
            return;
        }
        // A group that would not answer is not asked about again until the window has passed —
        // which is what keeps a page scrolled again and again from hammering a group Roblox has
        // taken down.
        if (failed.TryGetValue(groupId, out var attempted) && Fresh(attempted, clock.UtcNow, RetryAfterFailure))
        {
            return;
        }
        queued.Add(groupId);
        queue.Enqueue(groupId);
    }

    private void StartWorker()
    {
        // The caller holds gate. At most one worker runs, and one starts only when there is work.
        if (queue.Count > 0 && (worker == null || worker.IsCompleted))
        {
            worker = Task.Run(WorkAsync);
        }
    }

    private async Task WorkAsync()
    {
        MarketLimitException limited = null;
        while (!lifetime.IsCancellationRequested)
        {
            string groupId;
            lock (gate)
            {
                if (queue.Count == 0)
                {
                    break;
                }
                // Peek, not Dequeue: the group stays at the head, and in queued, until its outcome
                // is known. That way a limit retries the same group.
                groupId = queue.Peek();
            }
            try
            {
                var info = await api.GroupAsync(groupId, Timeout.InfiniteTimeSpan, lifetime);
                Keep(groupId, info);
                lock (gate)
                {
                    queue.Dequeue();
                    queued.Remove(groupId);
                }
                RaiseChanged([groupId]);
            }
            catch (MarketLimitException exception)
            {
                // A limit neither dequeues the group nor marks it failed.
                limited = exception;
            }
            catch (RobloxApiException)
            {
                lock (gate)
                {
                    queue.Dequeue();
                    queued.Remove(groupId);
                    // Any other API error drops the group and starts its retry window.
                    failed[groupId] = clock.UtcNow;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation leaves the group queued.
                break;
            }
            if (limited != null)
            {
                // The worker goes quiet for the whole window and then asks about the same group
                // again, by which time Roblox has started listening.
                try
                {
                    await clock.Delay(limited.RetryAfter, lifetime);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
            // Cleared so that one limit causes only one wait.
            limited = null;
        }
    }

    private void RaiseChanged(IReadOnlyList<string> groupIds)
    {
        // Copied once, so a subscriber leaving mid-raise cannot null the handler between the check
        // and the calls.
        var handler = Changed;
        if (handler == null)
        {
            return;
        }
        foreach (Action<IReadOnlyList<string>> subscriber in handler.GetInvocationList())
        {
            try
            {
                subscriber(groupIds);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // One broken subscriber must not keep the rest from hearing it.
            }
        }
    }

    /// <summary>
    /// with yields a new record, so the held profile is never changed. The emblem address is looked
    /// up on every call and is null until the image is cached.
    /// </summary>
    private GroupInfo Dressed(GroupInfo info) => info == null
        ? null
        : info with { EmblemUrl = market.Images.Url("group-" + info.Id) };

    private static bool Fresh(DateTimeOffset at, DateTimeOffset now, TimeSpan span)
    {
        var age = now - at;
        // Age must fall in [0, span). A stamp in the future, after the clock is set back, counts
        // as stale. Fetched at noon with 24h, a profile is fresh until just before noon the next
        // day.
        return age >= TimeSpan.Zero && age < span;
    }
}
