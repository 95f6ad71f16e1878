using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evnevan.Core.Activity;
using Evnevan.Core.Roblox;
using Evnevan.Desktop.Rpc;

namespace Evnevan.Desktop.Shell;

// When the account stops running a game, and the preference asks
// for it, closes the Roblox processes left resting between games. It never
// closes while any process is still not resting.
internal sealed class RestingRobloxCloser
{
    /// <summary>
    /// Off means not wanted. Busy means a close is already running. RunningAgain means a game
    /// started. OtherLeft means not all came to rest in time. Kept means none could be ended.
    /// Failed means something threw.
    /// </summary>
    internal enum Outcome
    {
        Off,
        Busy,
        RunningAgain,
        NothingResting,
        OtherLeft,
        Closed,
        Ended,
        Kept,
        Failed,
    }

    // How long the other processes get to come to rest before the close
    // gives up.
    internal static readonly TimeSpan WaitForGame = TimeSpan.FromSeconds(15);

    // How long processes asked to close get before the resting ones are ended.
    internal static readonly TimeSpan AskedGrace = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The poll step for both waits. At 250 ms, WaitForGame allows about 60 looks and AskedGrace
    /// about 20.
    /// </summary>
    internal static readonly TimeSpan Every = TimeSpan.FromMilliseconds(250);

    private readonly RobloxPresence presence;
    private readonly Func<bool> wanted;
    private readonly Func<int, bool> askToClose;
    private readonly Func<int, bool> end;
    private readonly Func<TimeSpan> clock;
    private readonly Func<TimeSpan, CancellationToken, Task> delay;
    private int busy;

    internal RestingRobloxCloser(
        RobloxPresence presence,
        Func<bool> wanted,
        Func<int, bool>? askToClose = null,
        Func<int, bool>? end = null,
        Func<TimeSpan>? clock = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        this.presence = presence;
        this.wanted = wanted;
        this.askToClose = askToClose ?? RobloxProcessList.AskToClose;
        this.end = end ?? RobloxProcessList.EndResting;
        // TickCount64 counts milliseconds since the system started, so elapsed times do not jump
        // when the wall clock changes.
        this.clock = clock ?? (() => TimeSpan.FromMilliseconds(Environment.TickCount64));
        this.delay = delay ?? Task.Delay;
    }

    internal static RestingRobloxCloser For(HostContext context)
    {
        // In fixture mode no process is ever seen and the preference reads false, so a close ends
        // as Off.
        return context.Shared(c => c.FixtureMode
            ? new RestingRobloxCloser(
                new RobloxPresence(
                    () => Array.Empty<RobloxProcess>()),
                () => false,
                askToClose: _ => false,
                end: _ => false)
            : new RestingRobloxCloser(
                RobloxPresenceHost.For(c),
                () => Wanted(c)));
    }

    // Each time the account stops running a game, a close is started.
    internal static void Watch(HostContext context, ActivityService activity)
    {
        var closer = For(context);
        activity.RunningChanged += running =>
        {
            if (!running)
            {
                // This is not awaited. CloseAsync catches its own failures, and a stop that
                // arrives while a close runs gets Busy.
                _ = Task.Run(() => closer.CloseAsync(context.Lifetime));
            }
        };
    }

    internal static bool Wanted(HostContext context)
    {
        try
        {
            // A missing preference counts as wanted. A state that cannot be read counts as not
            // wanted.
            return context.Core.LoadStateSnapshot()["preferences"]?["closeRobloxOnLeave"]?.GetValue<bool>() ?? true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // Never throws; the token ending stops it. A second call while one is
    // running returns Busy.
    internal async Task<Outcome> CloseAsync(CancellationToken token)
    {
        if (Interlocked.Exchange(ref busy, 1) == 1)
        {
            return Outcome.Busy;
        }

        try
        {
            return await RunAsync(token);
        }
        catch (Exception)
        {
            return Outcome.Failed;
        }
        finally
        {
            Volatile.Write(ref busy, 0);
        }
    }

    // Closes whatever is resting before a launch and returns how
    // many processes went; any failure counts as none.
    internal async Task<int> BeforeLaunchAsync(CancellationToken token)
    {
        try
        {
            var (processes, playing) = presence.Look();
            if (playing)
            {
                return 0;
            }

            var resting = processes.Where(process => process.Resting).ToArray();
            return resting.Length == 0
                ? 0
                : (await CloseRestingAsync(resting, token)).gone;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    private async Task<Outcome> RunAsync(CancellationToken token)
    {
        if (!wanted())
        {
            return Outcome.Off;
        }

        var since = clock();

        RobloxProcess[] resting;
        while (true)
        {
            var (processes, playing) = presence.Look();
            if (playing)
            {
                return Outcome.RunningAgain;
            }

            resting = processes.Where(process => process.Resting).ToArray();
            if (resting.Length == 0)
            {
                return Outcome.NothingResting;
            }

            // Closing starts only once every process is resting. Until then the loop keeps
            // looking.
            if (resting.Length == processes.Count)
            {
                break;
            }

            // Processes that do not all come to rest in time are left alone.
            if (clock() - since >= WaitForGame)
            {
                return Outcome.OtherLeft;
            }

            // A cancelled token makes the delay throw, which CloseAsync reports as Failed.
            await delay(Every, token);
        }

        return (await CloseRestingAsync(resting, token)).outcome;
    }

    private async Task<(Outcome outcome, int gone)> CloseRestingAsync(
        RobloxProcess[] resting,
        CancellationToken token)
    {
        foreach (var process in resting)
        {
            askToClose(process.Id);
        }

        var asked = clock();
        // Only these ids are tracked, so a process started after this point is never counted or
        // ended.
        var ids = resting.Select(process => process.Id).ToHashSet();

        RobloxProcess[] remaining;
        do
        {
            // The wait comes first so the requests have time before the first look, and the loop
            // runs at least once.
            await delay(Every, token);
            var (processes, playing) = presence.Look();
            remaining = processes.Where(process => ids.Contains(process.Id)).ToArray();
            if (playing)
            {
                return (Outcome.RunningAgain, ids.Count - remaining.Length);
            }

            if (remaining.Length == 0)
            {
                return (Outcome.Closed, ids.Count);
            }
        }
        while (clock() - asked < AskedGrace);

        var ended = 0;
        foreach (var process in remaining)
        {
            // Only a process that is still resting is ended.
            if (process.Resting && end(process.Id))
            {
                ended++;
            }
        }

        // For example, 3 are asked and 2 are still there after the grace, and 1 of them is ended.
        // Gone is 3 - 2 + 1 = 2.
        return (ended > 0 ? Outcome.Ended : Outcome.Kept, ids.Count - remaining.Length + ended);
    }
}
