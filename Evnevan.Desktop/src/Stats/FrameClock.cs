namespace Evnevan.Desktop.Stats;

internal enum PresentKind { Dxgi, Kernel }

// One present as the OS reported it: from the DXGI provider or from the graphics kernel.
internal readonly record struct PresentEvent(int ProcessId, long Ticks, PresentKind Kind);

// Frames per second from one stream of present times: the presents within one second of the newest,
// counted as the intervals between them over the time they span. Null with fewer than two.
internal static class FrameRateMath
{
    public const long TicksPerSecond = 10_000_000;
    public static readonly long Window = TicksPerSecond;

    /// <summary>
    /// Example: presents at 0 and 5,000,000 ticks are one interval over half a second, giving 2.
    /// Presents every 16.7 ms put 60 inside the second, 59 intervals over about 0.983 s, giving 60.
    /// </summary>
    public static int? Fps(IReadOnlyCollection<long> ticks)
    {
        if (ticks.Count < 2)
            return null;

        var end = ticks.Max();
        var floor = end - Window;
        var start = long.MaxValue;
        var count = 0;
        foreach (var tick in ticks)
        {
            // A present exactly one second before the newest falls outside, so the old end of the
            // window is open.
            if (tick <= floor)
                continue;
            count++;
            if (tick < start)
                start = tick;
        }
        // Null too when every present in the window has the same time; midpoints round up, so 59.5
        // gives 60.
        return count < 2 || end <= start ? null : (int)Math.Round((count - 1) * (double)TicksPerSecond / (end - start), MidpointRounding.AwayFromZero);
    }
}

// Recent presents per process, the two kinds kept apart, and the rates they give.
internal sealed class FrameClock
{
    private static readonly long Keep = 2 * FrameRateMath.TicksPerSecond;
    private readonly object gate = new();
    private readonly Dictionary<int, (Queue<long> Dxgi, Queue<long> Kernel)> processes = [];

    public void Add(PresentEvent present)
    {
        lock (gate)
        {
            if (!processes.TryGetValue(present.ProcessId, out var queues))
                processes[present.ProcessId] = queues = (new Queue<long>(), new Queue<long>());

            // Two seconds is double the window; older events cannot land in the window again.
            var queue = present.Kind == PresentKind.Dxgi ? queues.Dxgi : queues.Kernel;
            queue.Enqueue(present.Ticks);
            // The count cap below bounds memory for a process presenting faster than about 2048
            // per second, where the two-second trim alone would not.
            while (queue.Count > 0 && queue.Peek() < present.Ticks - Keep)
                queue.Dequeue();
            while (queue.Count > 4096) queue.Dequeue();
        }
    }

    // A process whose newest present is older than since is forgotten. The rest are rated from their DXGI presents while the
    // newest of those lies inside the window, and from their kernel presents otherwise.
    public IReadOnlyDictionary<int, int> Rates(long since)
    {
        var rates = new Dictionary<int, int>();
        lock (gate)
        {
            // A snapshot, so forgotten processes can be removed inside the loop.
            foreach (var (id, (dxgi, kernel)) in processes.ToArray())
            {
                // An empty queue counts as long.MinValue so the other kind decides; ticks is the
                // newest present of either kind.
                var ticks = Math.Max(dxgi.Count > 0 ? dxgi.Max() : long.MinValue, kernel.Count > 0 ? kernel.Max() : long.MinValue);
                if (ticks < since)
                {
                    processes.Remove(id);
                    continue;
                }
                // The window is measured back from the newest present of either kind, so DXGI
                // presents that stopped a second ago give way to kernel ones.
                var queue = dxgi.Count > 0 && dxgi.Max() > ticks - FrameRateMath.Window ? dxgi : kernel;
                // A process with too few presents gets no entry rather than zero.
                if (FrameRateMath.Fps(queue) is { } fps)
                    rates[id] = fps;
            }
        }
        return rates;
    }

    public void Clear()
    {
        lock (gate)
            processes.Clear();
    }
}
