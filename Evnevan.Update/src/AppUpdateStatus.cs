namespace Evnevan.Update;

/// <summary>Where the update is. <see cref="Unsupported" />: this build has no release trust, so it never updates.</summary>
public enum AppUpdatePhase { Unsupported, Unchecked, Checking, Available, Downloading, Verifying, Ready, Installing, Failed, Cancelled }

/// <summary>How the last feed check ended.</summary>
public enum LastCheckResult { Never, UpToDate, UpdateAvailable, Error }

/// <summary>How an install ended, from the Windows Installer exit code.</summary>
public enum UpdateInstallResultKind { Success, Failed, ElevationRequired, RestartRequired, Cancelled }

/// <summary>Whether the downloader is still receiving bytes or checking them.</summary>
public enum DownloadStage { Downloading, Verifying }

/// <summary>The result the updater leaves behind for the next start: no paths, no exception text.</summary>
public sealed record UpdateInstallResult(UpdateInstallResultKind Kind, string Version)
{
    /// <summary>
    /// msiexec's exit code: 1602 the user cancelled, 1618 another install is running, 3010 and
    /// 1641 a restart finishes it.
    /// </summary>
    public static UpdateInstallResultKind KindOf(int exitCode) => exitCode switch
    {
        0 => UpdateInstallResultKind.Success,
        1602 => UpdateInstallResultKind.Cancelled,
        1618 => UpdateInstallResultKind.ElevationRequired,
        3010 or 1641 => UpdateInstallResultKind.RestartRequired,
        _ => UpdateInstallResultKind.Failed,
    };
}

/// <summary>The update state the page reads.</summary>
public sealed record AppUpdateStatus(
    string? OperationId,
    AppUpdatePhase Phase,
    string InstalledVersion,
    string? AvailableVersion,
    string? LatestVerifiedVersion,
    IReadOnlyList<string> Notes,
    long ReceivedBytes,
    long TotalBytes,
    bool Portable,
    DateTimeOffset? LastCheckAt,
    LastCheckResult LastCheckResult,
    string? Error,
    bool? LastCheckWasManual,
    UpdateInstallResult? LastInstallResult)
{
    /// <summary>The status of a copy that does not update (before the service exists, or without trust).</summary>
    public static AppUpdateStatus Disabled(Version installed, bool portable) =>
        new(null, AppUpdatePhase.Unsupported, AppUpdateService.Normalize(installed).ToString(3), null, null, [], 0, 0,
            portable, null, LastCheckResult.Never, null, null, null);
}
