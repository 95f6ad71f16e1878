/*
 * Checks and starts the installed player, which must sit at one fixed path under the given local
 * app data folder. ValidateFixedPath and LaunchFixedPath each hold an UpdatePathLease on the
 * install folder and keep the exe open through OpenTrusted while working. Validation must come
 * first, because launch refuses to start unless the file version still matches the validated one.
 */
using System.Diagnostics;
using System.IO;

namespace Evnevan.Update;

public sealed class WindowsAppLauncher : IAppLauncher
{
    private readonly string fixedPath;
    private readonly UpdatePublisher publisher;
    /// <summary>
    /// Set by ValidateFixedPath and null until then, which makes LaunchFixedPath throw.
    /// </summary>
    private Version? validatedVersion;
    public WindowsAppLauncher(string localAppData, IEnumerable<string> allowedSpkiSha256)
        : this(localAppData, UpdatePublisher.Pinned(allowedSpkiSha256))
    {
    }
    public WindowsAppLauncher(string localAppData, UpdatePublisher publisher)
    {
        fixedPath = Path.Combine(Path.GetFullPath(localAppData), "Programs", "Evnevan Player", "Evnevan.exe");
        this.publisher = publisher;
    }
    public bool Launched { get; private set; }
    public int? LaunchedProcessId { get; private set; }
    public Version ValidateFixedPath(string expectedExePath)
    {
        using (new UpdatePathLease(Path.GetDirectoryName(fixedPath)!))
        using (OpenTrusted(expectedExePath)) { validatedVersion = ReadVersion(); return validatedVersion; }
    }
    private FileStream OpenTrusted(string path)
    {
        // The match is a plain string comparison that ignores case, so a different spelling of the
        // same file, such as a relative path, is rejected.
        if (!string.Equals(path, fixedPath, StringComparison.OrdinalIgnoreCase) || !publisher.Configured)
            throw new InvalidDataException("No trusted installed application.");
        var stream = UpdatePathLease.OpenRead(path);
        try
        {
            // Feed-only publishers skip the signer check; otherwise the signature is checked
            // against the handle that is already open.
            if (!publisher.FeedOnly && !publisher.SignedByPinnedPublisher(path, stream.SafeFileHandle))
                throw new InvalidDataException("Application signer is not trusted.");
            UpdatePathLease.AssertIdentity(path, stream.SafeFileHandle);
        }
        catch { stream.Dispose(); throw; }
        return stream;
    }
    private Version ReadVersion()
    {
        var version = FileVersionInfo.GetVersionInfo(fixedPath);
        return UpdaterCommand.ParseVersion($"{version.FileMajorPart}.{version.FileMinorPart}.{version.FileBuildPart}");
    }
    public void LaunchFixedPath(string expectedExePath)
    {
        using (new UpdatePathLease(Path.GetDirectoryName(fixedPath)!))
        using (OpenTrusted(expectedExePath))
        {
            if (validatedVersion == null || ReadVersion() != validatedVersion)
                throw new InvalidDataException("Installed app changed before launch.");
            // With UseShellExecute false the exe is started directly, with its own folder as the
            // working directory.
            using var process = Process.Start(new ProcessStartInfo(fixedPath) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(fixedPath) });
            // Process.Start can return null, which leaves Launched false and no process id.
            Launched = process != null;
            LaunchedProcessId = process?.Id;
        }
    }
}
