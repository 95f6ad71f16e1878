using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Evnevan.Desktop.Shell;

namespace Evnevan.Desktop.Stats;

/// <summary>
/// Reports how often each Roblox window is being drawn. The backend it is
/// given is chosen by <see cref="FpsAccess"/>; this type owns the process
/// list, which is rebuilt only while presents are flowing.
/// </summary>
internal sealed class FrameRateMeter : IDisposable
{
    public static readonly TimeSpan Every = TimeSpan.FromSeconds(1);

    /// <summary>
    /// How long a badge survives without a present before it reads as
    /// nothing. A game that stops drawing, a window that stops being visible
    /// and a game switching back to its software path all arrive here as
    /// silence, so this single timeout is what keeps every one of them from
    /// freezing on the last number.
    /// </summary>
    public static readonly TimeSpan Stale = TimeSpan.FromSeconds(2.5);

    /// <summary>
    /// The process list is rebuilt on every second tick, so with Every at one second a newly
    /// started player is picked up within about two seconds.
    /// </summary>
    private const int ProcessListEvery = 2;

    private readonly IPresentSource source;
    private readonly FpsAccess access;
    private readonly Func<IReadOnlyCollection<int>> robloxProcesses;
    private readonly Func<long> now;
    private readonly Timer? timer;
    private readonly FrameClock clock = new();
    private readonly object gate = new();
    // Held while Changed is raised.
    private readonly object raising = new();

    private HashSet<int> roblox = [];
    private IReadOnlyDictionary<int, int> rates = new Dictionary<int, int>();
    private bool wanted;
    private bool running;
    private bool disposed;
    private int ticks;

    public FrameRateMeter(
        IPresentSource source,
        FpsAccess access,
        Func<IReadOnlyCollection<int>> robloxProcesses,
        Func<long>? now = null,
        bool timed = true)
    {
        this.source = source;
        this.access = access;
        this.robloxProcesses = robloxProcesses;
        // FILETIME counts 100 ns units, the same unit as TimeSpan.Ticks, so Stale.Ticks can be
        // subtracted from it directly.
        this.now = now ?? (() => DateTime.UtcNow.ToFileTimeUtc());
        // The timer is created stopped and starts only once the source reports Started.
        timer = timed ? new Timer(_ => Quietly(Tick), null, Timeout.Infinite, Timeout.Infinite) : null;
    }

    /// <summary>
    /// Fires with the new rates. Raised off the lock, and never for a
    /// recalculation that changed nothing: requests dedupe on every number,
    /// and reaching the UI thread from the middle of a 240 Hz event stream
    /// would cost more than the badge is worth.
    /// </summary>
    public event Action<IReadOnlyDictionary<int, int>>? Changed;

    public IReadOnlyDictionary<int, int> Rates
    {
        get
        {
            lock (gate)
            {
                return rates;
            }
        }
    }

    public void SetWanted(bool want)
    {
        lock (gate)
        {
            if (disposed || want == wanted)
            {
                return;
            }

            wanted = want;
            if (!want)
            {
                StopLocked();
                return;
            }

            // The source is started only while access reads Ready; any other state leaves wanted
            // set without starting anything.
            if (access.State() != FpsAccessState.Ready)
            {
                return;
            }

            // Taken before Start so the first presents are filtered against a current list rather
            // than an empty one.
            roblox = robloxProcesses().ToHashSet();

            var outcome = PresentSource.Of(source.Start(Present));
            if (outcome == PresentSource.Outcome.Started)
            {
                running = true;
                ticks = 0;
                // Resetting ticks makes the list refresh count from this start.
                timer?.Change(Every, Every);
            }
            else if (outcome == PresentSource.Outcome.PermissionRefused)
            {
                access.Refused();
            }
        }
    }

    public void Tick()
    {
        IReadOnlyDictionary<int, int> next;
        lock (gate)
        {
            if (!running)
            {
                return;
            }

            if (++ticks % ProcessListEvery == 0)
            {
                roblox = robloxProcesses().ToHashSet();
            }

            // With Stale at 2.5 s the cutoff is 25,000,000 ticks back, so a process silent for
            // longer drops out of the rates.
            next = clock.Rates(now() - Stale.Ticks);
            if (Same(next, rates))
            {
                return;
            }
            rates = next;
        }

        Publish(next);
    }

    // Under raising, so a map is published only while it is still the current one.
    private void Publish(IReadOnlyDictionary<int, int> map)
    {
        lock (raising) if (ReferenceEquals(Rates, map)) Changed?.Invoke(map);
    }

    // Called on the source's thread, thousands of times a second, so it only
    // reads the current process set rather than rebuilding it from the list.
    private void Present(PresentEvent present)
    {
        // Present takes no lock, and roblox is only ever replaced whole, never mutated, so one
        // volatile read gives a complete set.
        var processes = Volatile.Read(in roblox);
        if (processes.Contains(present.ProcessId))
        {
            clock.Add(present);
        }
    }

    private void StopLocked()
    {
        timer?.Change(Timeout.Infinite, Timeout.Infinite);
        // StopLocked also runs when the source never started, so Stop is only called for a running
        // one.
        if (running)
        {
            source.Stop();
        }
        running = false;
        clock.Clear();

        if (rates.Count > 0)
        {
            rates = new Dictionary<int, int>();
            var cleared = rates;
            // Raised on the pool because StopLocked runs under the lock; the captured map is the
            // one just stored.
            _ = Task.Run(() => Quietly(() => Publish(cleared)));
        }
    }

    private static bool Same(IReadOnlyDictionary<int, int> a, IReadOnlyDictionary<int, int> b) =>
        a.Count == b.Count && a.All(pair => b.TryGetValue(pair.Key, out var value) && value == pair.Value);

    // Runs on a timer thread, where an exception would end the process.
    private static void Quietly(Action work)
    {
        try
        {
            work();
        }
        catch (Exception)
        {
            // Nothing useful can be done from here and the next one is due shortly.
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            StopLocked();
        }
        // Disposed outside the lock so a timer callback waiting on gate is not held up.
        timer?.Dispose();
        source.Dispose();
    }

    public static IReadOnlyCollection<int> RobloxProcessIds()
    {
        // Ids are copied out before the Process objects are disposed.
        var players = Process.GetProcessesByName(RobloxWindows.ProcessName);
        try
        {
            return players.Select(player => player.Id).ToArray();
        }
        finally
        {
            foreach (var player in players)
            {
                player.Dispose();
            }
        }
    }

    /// <summary>
    /// The process behind a window.
    /// </summary>
    public static int ProcessOf(IntPtr window)
    {
        // A null window maps to 0 without calling into user32.
        if (window == IntPtr.Zero)
        {
            return 0;
        }
        GetWindowThreadProcessId(window, out var processId);
        return (int)processId;
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
}
