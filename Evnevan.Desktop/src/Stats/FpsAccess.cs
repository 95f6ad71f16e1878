using System.ComponentModel;
using System.IO;
using System.Security.Principal;

namespace Evnevan.Desktop.Stats;

// Adding an account to Performance Log Users takes one elevated run of net.exe, awaited without blocking the caller.
internal sealed class FpsAccess
{
    public const string GroupSid = "S-1-5-32-559"; // in every language
    public const int ErrorCancelled = 1223;        // Win32's own error for a declined UAC prompt
    public const string CancelledMessage = "The administrator prompt was cancelled, so the FPS counter is still off.";
    public const string FailedMessage = "Windows did not add you to Performance Log Users, so the FPS counter is still off.";
    public const string UnsafeNameMessage = "Evnevan cannot add this account to Performance Log Users by itself.";

    private readonly IGroupSystem system;
    // Not persisted: a decline holds for this run only.
    private int refused;

    public FpsAccess(IGroupSystem system) => this.system = system;

    public FpsAccessState State()
    {
        // The token decides what this process may trace now, while an addition made after sign-in
        // shows only in the group list, hence SignOut rather than Ready.
        if (system.InToken())
            return Volatile.Read(ref refused) == 1 ? FpsAccessState.Refused : FpsAccessState.Ready;
        return system.InGroup() ? FpsAccessState.SignOut : FpsAccessState.Needed;
    }

    /// <summary>
    /// Set once and never cleared; State reports Refused only while the token holds the group.
    /// </summary>
    public void Refused() => Volatile.Write(ref refused, 1);

    // A name carrying a quote, a line break or a trailing backslash could break out of its quoted argument, so such a name gets no
    // command at all and the call returns instead of launching.
    public static (string File, string Arguments)? Command(string group, string account)
    {
        static bool Safe(string name) => name.Length > 0 && name.IndexOfAny(['"', '\0', '\r', '\n']) < 0 && !name.EndsWith('\\');

        if (!Safe(group) || !Safe(account)) return null;
        // A bare "net" would be looked up along the search path; its place in the system folder is fixed.
        return (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "net.exe"), $"localgroup \"{group}\" \"{account}\" /add");
    }

    public async Task<FpsAccessState> AllowAsync()
    {
        var state = State();
        // Anything but Needed comes back as is, so an account already in the group or waiting on
        // sign-out never sees a prompt.
        if (state != FpsAccessState.Needed) return state;

        var command = Command(system.GroupName(), system.Account())
                      ?? throw new InvalidOperationException(UnsafeNameMessage);

        // A declined prompt arrives as Win32Exception 1223, so its filter sits before the general
        // one, which would match it too.
        try
        {
            await system.RunElevatedAsync(command.File, command.Arguments).ConfigureAwait(false);
        }
        catch (Win32Exception error) when (error.NativeErrorCode == ErrorCancelled)
        {
            throw new InvalidOperationException(CancelledMessage);
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException or IOException)
        {
            throw new InvalidOperationException(FailedMessage);
        }

        // Success is judged by the group list, not by net.exe's exit code; with the token
        // unchanged the usual result is SignOut.
        var after = State();
        return after == FpsAccessState.Needed ? throw new InvalidOperationException(FailedMessage) : after;
    }
}
