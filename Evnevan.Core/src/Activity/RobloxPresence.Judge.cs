namespace Evnevan.Core.Activity;

public sealed partial class RobloxPresence
{
    // The verdict on one list: a launch counts as starting for LaunchGrace after it was recorded.
    private bool Judge(IReadOnlyList<RobloxProcess> processes, bool sessionLive)
    {
        bool starting;
        lock (this.gate)
            starting = this.launchedAt is { } at && this.clock() - at < LaunchGrace;
        return IsRunning(processes, sessionLive, starting);
    }
}
