using Evnevan.Core.Activity;
using Evnevan.Desktop.Rpc;

namespace Evnevan.Desktop.Shell;

// The shared reading of the Roblox processes on this PC that the
// desktop host hands out.
public static class RobloxPresenceHost
{
    public static RobloxPresence For(HostContext context)
    {
        // Every context gets RobloxPresence.OnThisPC. The factory ignores its argument.
        return context.Shared(_ => RobloxPresence.OnThisPC);
    }
}
