using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evnevan.Core;

namespace Evnevan.Desktop;

public sealed class ProtocolLaunch(
    InstalledIdentity identity,
    Func<CancellationToken, Task<string>> prepareVerifiedPlayer,
    Action<ProcessStartInfo> startProcess,
    Func<CancellationToken, Task>? applyProfile = null)
{
    public async Task LaunchAsync(string rawUri, CancellationToken cancellationToken)
    {
        if (!identity.IsInstalled)
        {
            throw new InvalidOperationException("Install Evnevan Player before offering browser Play links.");
        }

        if (!ProtocolActivation.TryParseActivation([rawUri], out _))
        {
            throw new ArgumentException("The Roblox link is invalid.", nameof(rawUri));
        }

        var executable = await prepareVerifiedPlayer(cancellationToken);
        // Rechecked after the await in case preparation finished without observing cancellation.
        cancellationToken.ThrowIfCancellationRequested();
        // The player must be an absolute path to an existing RobloxPlayerBeta.exe that is not a
        // reparse point such as a symbolic link or junction.
        if (!Path.IsPathFullyQualified(executable) ||
            !Path.GetFileName(executable).Equals(
                CoreService.PlayerExecutable,
                StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(executable) ||
            (File.GetAttributes(executable) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException("The verified Evnevan Player is unavailable.");
        }

        // Apply the saved profile before launch; any failure other than
        // cancellation is ignored so it never blocks the launch.
        if (applyProfile is not null)
        {
            try { await applyProfile(cancellationToken); }
            catch (Exception exception) when (exception is not OperationCanceledException) { }
            // Profile failures are swallowed, but cancellation still stops the launch before the
            // process starts.
            cancellationToken.ThrowIfCancellationRequested();
        }

        var start = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(executable)!,
        };
        // The link is passed as a single argument, quoted by the runtime, to the executable itself
        // without the shell.
        start.ArgumentList.Add(rawUri);
        startProcess(start);
    }

    public static async Task ApplySelectedProfileAsync(CoreService core, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(core);
        var state = await Task.Run(core.LoadStateSnapshot, cancellationToken);
        // Does nothing unless the saved preference is true and both a profile and an installation
        // are selected.
        if (state["preferences"]?["launch"]?["applyProfile"]?.GetValue<bool>() != true)
        {
            return;
        }

        var profileId = state["selectedProfileId"]?.GetValue<string>();
        var installationId = state["preferences"]?["installationId"]?.GetValue<string>();
        if (string.IsNullOrEmpty(profileId) || string.IsNullOrEmpty(installationId)) return;

        var previewPayload = JsonSerializer.SerializeToElement(
            new { profileId, installationId });
        var preview = await Task.Run(
            () => core.ExecuteAsync("preview_profile", previewPayload), cancellationToken);
        var result = JsonSerializer.SerializeToNode(preview);
        // Applies only when the preview lists at least one file, allows applying and returns a
        // fingerprint; the apply request carries that fingerprint.
        if (result?["files"] is not JsonArray { Count: > 0 } ||
            result["canApply"]?.GetValue<bool>() != true) return;
        var fingerprint = result["fingerprint"]?.GetValue<string>();
        if (string.IsNullOrEmpty(fingerprint)) return;

        cancellationToken.ThrowIfCancellationRequested();
        var applyPayload = JsonSerializer.SerializeToElement(
            new { profileId, installationId, previewFingerprint = fingerprint });
        await Task.Run(() => core.ExecuteAsync("apply_profile", applyPayload), cancellationToken);
    }
}
