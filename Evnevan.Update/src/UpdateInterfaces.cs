using System.Runtime.InteropServices;

namespace Evnevan.Update;

/// <summary>Fetches a release artifact, checks it against the signed feed and returns the verified file.</summary>
public interface IArtifactDownloader
{
    Task<string> DownloadAndVerifyAsync(UpdateArtifact artifact, string directory, IProgress<DownloadProgress> progress, CancellationToken token);
}

/// <summary>The highest release version this user has verified, held under a lock.</summary>
public interface IUpdateHighWaterStore
{
    Task<IUpdateHighWaterLease> AcquireAsync(string dataRoot, CancellationToken token);
}

/// <summary>The held high-water mark. <see cref="Commit" /> refuses a version below it.</summary>
public interface IUpdateHighWaterLease : IDisposable
{
    void Commit(Version version);
}

/// <summary>Checks a downloaded package before it is installed; throws when it is not trusted.</summary>
public interface IUpdateSignatureVerifier
{
    Task VerifyAsync(string path);
}

/// <summary>Reads an Evnevan package's product version, checking it is the per-user Evnevan package.</summary>
public interface IMsiVersionReader
{
    Version ReadVersion(string msiPath);
}

/// <summary>Runs Windows Installer on a verified package and returns its exit code.</summary>
public interface IInstallerRunner
{
    /// <summary>The updater's silent install, logged, with the installed app not launched.</summary>
    Task<int> RunAsync(string verifiedMsiPath, string logPath);

    /// <summary>msiexec with the caller's arguments while <paramref name="lease" /> holds the package's folder.</summary>
    Task<int> StartAsync(string msiPath, string arguments, UpdatePathLease lease);
}

/// <summary>Starts the installed app from its fixed path once its signer and version are checked.</summary>
public interface IAppLauncher
{
    bool Launched { get; }
    int? LaunchedProcessId { get; }
    Version ValidateFixedPath(string expectedExePath);
    void LaunchFixedPath(string expectedExePath);
}

/// <summary>msiexec 1603: a conflicting Evnevan install blocks this version.</summary>
public sealed class MsiConflictException(Version productVersion)
    : Exception($"Windows Installer could not install Evnevan {productVersion.ToString(3)}.");

/// <summary>msiexec ended with an exit code that is not mapped.</summary>
public sealed class InstallerFailedException(int exitCode)
    : ExternalException($"Windows Installer failed with exit code {exitCode}.", exitCode);
