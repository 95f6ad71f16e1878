using System;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Evnevan.Core.Roblox;

namespace Evnevan.Core.Activity;

    // One Roblox process as the process scan reports it: its id and three flags about what it shows.
public readonly record struct RobloxProcess(int Id, bool Launcher, bool HasWindow, bool ToTray) : IEquatable<RobloxProcess>
{
    // The process id.
    public int Id { get; init; } = Id;

    // A launcher process rather than the client.
    public bool Launcher { get; init; } = Launcher;

    // The process has a window of its own.
    public bool HasWindow { get; init; } = HasWindow;

    // The client sits in the tray.
    public bool ToTray { get; init; } = ToTray;

    // A client with no window and no launcher role that rests in the tray. Derived, never a field.
    public bool Resting => HasWindow is false && Launcher is false && ToTray;
}

    // The running-client judgement, beside the list it reads: the process list, the live play session
    // and a launch in progress together decide whether a client counts as up.
public sealed partial class RobloxPresence(Func<IReadOnlyList<RobloxProcess>> list, Func<TimeSpan>? clock = null)
{
    // How long after a launch the client still counts as starting.
    public static readonly TimeSpan LaunchGrace = TimeSpan.FromSeconds(30);

    private readonly Func<TimeSpan> clock = clock ?? Monotonic.Now;
    private readonly object gate = new();
    private TimeSpan? launchedAt;
    private Func<bool>? sessionLive;

    // The presence over this PC's process list.
    public static RobloxPresence OnThisPC { get; } = new(RobloxProcessList.OnThisPC.List);

    // Fires when a launch begins.
    public event Action? Launching;

    // The newest enumeration.
    public IReadOnlyList<RobloxProcess> List() => list();

    // Records the instant of the launch and raises Launching; a failing handler is ignored.
    public void Launched()
    {
        lock (this.gate)
            this.launchedAt = this.clock();
        // The event is raised only after the lock is released, so a slow handler never holds the
        // gate while other threads wait on it.
        try
        {
            // If one handler throws, the handlers after it in the list do not run; the exception
            // is swallowed here.
            this.Launching?.Invoke();
        }
        catch (Exception)
        {
        }
    }

    // The launch gave up before starting a client: drop the recorded launch instant.
    public void LaunchFailed()
    {
        lock (this.gate)
            this.launchedAt = null;
    }

    // Adopts the check for whether a play session is live.
    public void FollowSessions(Func<bool> live) =>
        Volatile.Write(ref this.sessionLive, live);

    // Whether a client is up, judged on one sample.
    public bool Running() => Look().Running;

    // The newest enumeration and the verdict judged from that very list.
    public (IReadOnlyList<RobloxProcess> Processes, bool Running) Look()
    {
        // The verdict is judged from this same list, so the caller's processes and its Running
        // value never come from two different enumerations.
        var processes = List();
        return (processes, Judge(processes, this.SessionLive()));
    }

    // Running that never throws: a read that fails counts as running.
    public bool MayRun()
    {
        try
        {
            return this.Running();
        }
        catch (Exception)
        {
            // Any failure counts as running, so the caller treats a client as possibly up.
            return true;
        }
    }

    // A live session, a window or a launcher means running; otherwise only a nonempty list while a
    // launch is starting does.
    public static bool IsRunning(IReadOnlyCollection<RobloxProcess> processes, bool sessionLive, bool starting)
    {
        // A tray-only client alone is not enough. One resting process with no session is false,
        // but true while a launch is starting.
        if (sessionLive || processes.Any(process => process.HasWindow || process.Launcher))
            return true;
        return starting && processes.Count > 0;
    }

    // A session check that fails reads as no live session.
    private bool SessionLive()
    {
        try
        {
            // Before FollowSessions is called the check is null, and "is true" reads that as
            // false.
            return Volatile.Read(in this.sessionLive)?.Invoke() is true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
