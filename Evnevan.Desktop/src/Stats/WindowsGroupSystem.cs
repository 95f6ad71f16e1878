using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Evnevan.Desktop.Stats;

// Checks and additions read with the user's own rights; only the addition ever runs elevated.
internal sealed class WindowsGroupSystem : IGroupSystem
{
    /// <summary>
    /// A SID, so the check works whatever the group is called in this Windows language.
    /// </summary>
    private static readonly SecurityIdentifier Group = new(FpsAccess.GroupSid);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetLocalGroupGetMembers(string? server, string group, int level, out nint buffer, int max, out int read, out int total, nint resume);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(nint buffer);

    public string Account()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return identity.Name;
    }

    // The group's name in this culture, without the domain part the identity translation adds.
    public string GroupName()
    {
        var full = Group.Translate(typeof(NTAccount)).Value;
        var slash = full.IndexOf('\\');
        // Example: "BUILTIN\Performance Log Users" becomes "Performance Log Users", the form
        // net.exe and NetLocalGroupGetMembers take.
        return slash < 0 ? full : full[(slash + 1)..];
    }

    // The token carries the groups the user had at sign-in.
    public bool InToken()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(Group);
    }

    // The current membership list, compared by SID, which also shows an addition made since sign-in.
    public bool InGroup()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var me = identity.User;
        if (me is null)
            return false;

        // Level 0 returns an array of SID pointers; -1 asks for every member in one buffer.
        var status = NetLocalGroupGetMembers(null, GroupName(), 0, out var buffer, -1, out var read, out _, nint.Zero);
        try
        {
            // Any failure counts as not a member, so State falls back to Needed.
            if (status != 0 || buffer == nint.Zero)
                return false;

            for (var i = 0; i < read; i++)
            {
                // Each entry is one pointer wide, so the stride follows the process bitness.
                var pointer = Marshal.ReadIntPtr(buffer, i * nint.Size);
                if (pointer != nint.Zero && new SecurityIdentifier(pointer) == me)
                    return true;
            }
            return false;
        }
        finally
        {
            // Freed on every path, the early return included.
            if (buffer != nint.Zero)
                NetApiBufferFree(buffer);
        }
    }

    public async Task<int> RunElevatedAsync(string fileName, string arguments)
    {
        // UseShellExecute and CreateNoWindow cannot both be set, so the console window net.exe draws is hidden the other way.
        var start = new ProcessStartInfo(fileName, arguments) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
        // A declined prompt throws Win32Exception 1223 here, which FpsAccess turns into its cancel
        // message.
        using var process = Process.Start(start) ?? throw new InvalidOperationException("net.exe did not start.");
        await process.WaitForExitAsync().ConfigureAwait(false);
        return process.ExitCode;
    }
}
