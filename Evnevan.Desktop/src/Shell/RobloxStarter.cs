using System;
using System.Diagnostics;
using Evnevan.Desktop.Rpc;

namespace Evnevan.Desktop.Shell;

// Starts Roblox and returns the id of the process that started, if
// any.
public sealed class RobloxStarter
{
    // The seam a test replaces with its own start.
    internal RobloxStarter(Func<ProcessStartInfo, int?> start)
    {
        this.start = start;
    }

    public static RobloxStarter For(HostContext context)
    {
        return context.Shared(_ => OnThisPC);
    }

    public int? Start(ProcessStartInfo info)
    {
        return start(info);
    }

    public static RobloxStarter OnThisPC { get; } = new(Open);

    // Null when no process was started.
    private static int? Open(ProcessStartInfo info)
    {
        // Process.Start can return null when no new process was started. The handle is disposed as
        // soon as the id is read.
        using var process = Process.Start(info);
        return process?.Id;
    }

    private readonly Func<ProcessStartInfo, int?> start;
}
