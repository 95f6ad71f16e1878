using System.Text.Json;

namespace Evnevan.Core;

// Issue 8 fills this part: the managed Player (Player-<id> installs, their verification and jobs).
public sealed partial class CoreService
{
    private const string PlayerNotReady = "The Evnevan-managed Player is not available in this build yet.";

    /// <summary>Whether the selection is a managed Player whose executable passed verification.</summary>
    public bool HasVerifiedManagedSelection() => false;

    /// <summary>Whether <paramref name="installationId"/> names a verified managed Player.</summary>
    public bool IsVerifiedManagedInstallationId(string? installationId) => false;

    /// <summary>The full path of the verified, selected managed <c>RobloxPlayerBeta.exe</c>.</summary>
    public Task<string> PrepareProtocolLaunchAsync(CancellationToken cancellationToken) =>
        Task.FromException<string>(new InvalidOperationException(PlayerNotReady));

    /// <summary>Removes managed Players other than the selected or just-launched one.</summary>
    public void PruneManagedPlayers(string? installationId) => throw new InvalidOperationException(PlayerNotReady);

    private Task<object?> PlayerAsync(string method, JsonElement args) =>
        throw new InvalidOperationException(PlayerNotReady);
}
