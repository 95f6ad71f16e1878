using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Evnevan.Core.Activity;

namespace Evnevan.Desktop.Stats;

/// <summary>
/// The live numbers shown on a Roblox window. Everything is optional and is
/// only ever known for the instance <see cref="Server"/> points at, so a
/// number can never be attributed to a game it was not measured in.
/// </summary>
public sealed record GameStats(ServerPlace? Server, long? PingMs, int? Fps)
{
    public static readonly GameStats None = new(null, null, null);
}

internal sealed class IcmpSender : IIcmpSender
{
    private static readonly byte[] Payload = new byte[32];

    public async Task<long?> SendAsync(IPAddress address, TimeSpan timeout, CancellationToken cancellation)
    {
        using var ping = new System.Net.NetworkInformation.Ping();
        var reply = await ping.SendPingAsync(address, timeout, Payload, cancellationToken: cancellation).ConfigureAwait(false);
        // A reply other than Success comes back as null and counts as a miss.
        return reply.Status == System.Net.NetworkInformation.IPStatus.Success ? reply.RoundtripTime : null;
    }
}

/// <summary>
/// The median of the last few answers. One ping is either a lucky sample or an
/// unlucky one, so the badge shows the middle of a short window instead, which
/// steadies the number without hiding that the server is slow.
/// </summary>
internal sealed class PingMeter
{
    public const int Window = 3;
    public const int MissesBeforeNothing = 3;

    private readonly List<long> recent = [];
    private int misses;

    public long? Value { get; private set; }

    /// <summary>
    /// Records one reply, where null means no answer. Missing samples are
    /// dropped rather than counted as slow, and a run of them clears the
    /// reading, so an unreachable server does not keep a stale number on
    /// screen.
    /// </summary>
    public long? Add(long? roundTrip)
    {
        // A negative round trip counts as a miss, like no answer.
        if (roundTrip is not { } sample || sample < 0)
        {
            misses++;
            // Until the third consecutive miss the last median stays on screen; the third clears
            // it along with the samples.
            if (misses >= MissesBeforeNothing)
            {
                recent.Clear();
                Value = null;
            }
            return Value;
        }

        // One answered sample ends a run of misses.
        misses = 0;
        recent.Add(sample);
        if (recent.Count > Window)
        {
            recent.RemoveAt(0);
        }

        var ordered = recent.Order().ToArray();
        // Three samples 40, 90, 45 sort to 40, 45, 90 and give 45; with two, 40 and 90, index 1
        // picks the upper one, 90.
        Value = ordered[ordered.Length / 2];
        return Value;
    }

    public void Reset()
    {
        recent.Clear();
        misses = 0;
        Value = null;
    }
}

/// <summary>
/// Pings the game server the foreground window points at.
///
/// One ping loop runs for the whole app. Only the current server is placed
/// and pinged, so the loop retargets instead of multiplying per tracked
/// window, and it does nothing while pinging is switched off.
/// </summary>
internal sealed class GameStatsService : IDisposable
{
    public static readonly TimeSpan PingEvery = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(1);

    private readonly object gate = new();
    private readonly IIcmpSender sender;
    private readonly Func<TimeSpan, CancellationToken, Task> delay;
    private readonly CancellationToken lifetime;
    private readonly PingMeter meter = new();

    private GameStats current = GameStats.None;
    private ServerSeen? server;
    private ServerPlace? place;
    private bool pingWanted;
    private IPAddress? pinging;
    private CancellationTokenSource? pingStop;
    private string? announced;
    private bool disposed;

    public GameStatsService(IIcmpSender sender, CancellationToken lifetime, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        this.sender = sender;
        this.lifetime = lifetime;
        // Injectable so the loop's pacing can be driven without real waits.
        this.delay = delay ?? Task.Delay;
    }

    /// <summary>
    /// Fires on the thread that produced the change, with equal values
    /// suppressed, so a subscriber updates loudly or not at all.
    /// </summary>
    public event Action<GameStats>? Changed;

    /// <summary>
    /// The instance the foreground window now points at, once per session,
    /// so plays and place visits count what was joined rather than each
    /// place the user watched.
    /// </summary>
    public event Action<ServerSeen, ServerPlace?>? Joined;

    public GameStats Current
    {
        get
        {
            lock (gate)
            {
                return current;
            }
        }
    }

    /// <summary>
    /// How a window's present rate is found out. Injected so the selector can be
    /// driven without a process actually being observed.
    /// </summary>
    public Func<IntPtr, int?>? FrameRate { get; set; }

    /// <summary>
    /// Asked of the backend rather than only read from the last change, so the
    /// figure is current whenever the window is looked at.
    /// </summary>
    public int? FpsOf(IntPtr window)
    {
        try
        {
            return FrameRate?.Invoke(window);
        }
        catch (Exception)
        {
            // A failing backend reads as no figure instead of reaching the window code.
            return null;
        }
    }

    public void SetServer(ServerSeen? seen)
    {
        ServerSeen? joined = null;
        ServerPlace? joinedPlace = null;
        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            server = seen;
            // The place is looked up again on every call, so a session whose place was not yet
            // known can announce on a later call.
            place = RobloxServerPlaces.Find(seen?.Server);

            // Joined fires at most once per SessionId and only once a place has been found for it.
            if (seen is not null && place is not null && announced != seen.SessionId)
            {
                announced = seen.SessionId;
                joined = seen;
                joinedPlace = place;
            }
        }

        // Reconcile and the event both run outside the lock, so subscribers may call back into
        // this service.
        Reconcile();

        if (joined is not null)
        {
            Raise(() => Joined?.Invoke(joined, joinedPlace));
        }
    }

    /// <summary>
    /// Called with the settings switch. While it is off no ICMP packet leaves
    /// the machine, which is the behaviour the toggle promises.
    /// </summary>
    public void SetPingWanted(bool wanted)
    {
        lock (gate)
        {
            if (disposed)
            {
                return;
            }
            pingWanted = wanted;
        }

        Reconcile();
    }

    /// <summary>
    /// Sets the fps figure published with the stats.
    /// </summary>
    public void SetFps(int? fps)
    {
        Update(stats => stats with { Fps = fps });
    }

    /// <summary>
    /// Fires when the frame source restates the rates being read, so a mode
    /// switch repaints a figure that never moved.
    /// </summary>
    public event Action? FrameRatesChanged;

    /// <summary>
    /// Says the backend has restated its rates and the subscribed badges are
    /// stale, which is what a game moving between rendering paths looks like
    /// from here: the rate arrives by a route other than a window folding.
    /// </summary>
    public void NotifyFrameRates() => Raise(() => FrameRatesChanged?.Invoke());

    private void Reconcile()
    {
        CancellationTokenSource? discard = null;
        IPAddress? start = null;
        CancellationToken token = default;

        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            // Null when pinging is off or there is no server; an unchanged address keeps the
            // running loop and its samples.
            var target = pingWanted && server is not null ? server.Server.Address : null;
            if (!Equals(target, pinging))
            {
                discard = pingStop;
                pingStop = null;
                pinging = target;
                // Samples from the previous server must not enter the new median.
                meter.Reset();

                if (target is not null)
                {
                    // Linked to lifetime so shutting the app down also ends the loop.
                    pingStop = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
                    token = pingStop.Token;
                    start = target;
                }
            }
        }

        // The old loop is cancelled outside the lock; it also stops at its own check once pinging
        // no longer matches its target.
        discard?.Cancel();
        discard?.Dispose();

        // Republished rather than left to the next ping sample, so a toggle or
        // server change shows at once instead of waiting out the interval.
        Update(stats => stats with { Server = PlaceNow(), PingMs = PingNow() });

        if (start is not null)
        {
            // Run on the pool so the caller never waits on the first send.
            _ = Task.Run(() => PingLoopAsync(start, token));
        }
    }

    private ServerPlace? PlaceNow()
    {
        lock (gate)
        {
            return place;
        }
    }

    private long? PingNow()
    {
        lock (gate)
        {
            // Held only while a ping is actually due: a badge can be on these
            // stats even with the switch off, and showing a number some other
            // path measured would break the promise the switch makes.
            return pinging is null ? null : meter.Value;
        }
    }

    private async Task PingLoopAsync(IPAddress target, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            long? sample;
            try
            {
                sample = await sender.SendAsync(target, PingTimeout, token).ConfigureAwait(false);
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception)
            {
                // Blocked or undeliverable, which on corporate networks is a
                // normal state rather than a fault, and it should keep being
                // retried in case the path comes back.
                sample = null;
            }

            long? value;
            lock (gate)
            {
                // A loop that has been replaced but has not yet seen its cancellation stops here
                // instead of adding its sample to the new server's meter.
                if (token.IsCancellationRequested || !Equals(pinging, target))
                {
                    break;
                }
                value = meter.Add(sample);
            }

            // The value is captured under the lock, so the published figure matches the meter at
            // that moment.
            Update(stats => stats with { PingMs = value });

            try
            {
                await delay(PingEvery, token).ConfigureAwait(false);
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Publishes only on a change. Several producers feed one record, and the
    /// fps tick repeats the same number for seconds at a time, so without this
    /// every report became a dispatch that repainted nothing.
    /// </summary>
    private void Update(Func<GameStats, GameStats> change)
    {
        GameStats next;
        lock (gate)
        {
            if (disposed)
            {
                return;
            }
            next = change(current);
            // GameStats is a record, so this is a value comparison of all three fields.
            if (next == current)
            {
                return;
            }
            current = next;
        }

        Raise(() => Changed?.Invoke(next));
    }

    // A subscriber's fault must not end the loop or a caller's own work.
    private static void Raise(Action raise)
    {
        try
        {
            raise();
        }
        catch (Exception)
        {
        }
    }

    public void Dispose()
    {
        CancellationTokenSource? running;
        lock (gate)
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            running = pingStop;
            pingStop = null;
            // Clearing pinging makes a loop already mid-send exit at its next check.
            pinging = null;
        }

        running?.Cancel();
        running?.Dispose();
    }
}
