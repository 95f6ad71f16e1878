namespace Evnevan.Core.Activity;

public sealed partial class ActivityTracker
{
    private sealed partial class Machine
    {
        // The connection to a joined server was lost. During a teleport the visit goes into
        // transit, which the next server of the same game continues; otherwise it counts as a
        // leave, which Timeouts ends after LeaveWindow.
        private void Disconnect(DateTimeOffset at)
        {
            if (leg is not { ConnectedAt: not null } || leftAt is not null)
                return;
            if (teleporting)
            {
                transitSince ??= at;
                leg = null;
                return;
            }
            leftAt = at;
        }
    }
}
