// The updater. The app starts it from a staged copy (UpdaterHandoff) with a verified update; it
// waits for the app to exit, checks the package again, installs it, leaves the result for the
// next start and opens the installed app again when asked to.
using System.Diagnostics;
using System.Security.Cryptography;
using Evnevan.Update;

var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
var dataRoot = Path.Combine(localAppData, "Evnevan");
UpdaterCommand command;
try { command = UpdaterCommand.Parse(args, localAppData); }
catch (ArgumentException) { return 2; }

try
{
    using var parent = Process.GetProcessById(command.ParentPid);
    await parent.WaitForExitAsync();
}
catch (ArgumentException)
{
    // The app has exited already.
}

var kind = UpdateInstallResultKind.Failed;
try
{
    using (new UpdatePathLease(Path.GetDirectoryName(command.MsiPath)!))
    await using (var package = UpdatePathLease.OpenRead(command.MsiPath))
    {
        UpdatePathLease.AssertIdentity(command.MsiPath, package.SafeFileHandle);
        if (package.Length != command.Size ||
            !string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(package)), command.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The update does not match its release's size and hash.");
        await UpdateRuntimeTrust.InstallVerifier(UpdateRuntimeTrust.Current, command).VerifyAsync(command.MsiPath);
        if (new WindowsMsiVersionReader().ReadVersion(command.MsiPath) != command.Version)
            throw new InvalidDataException("The package is not the claimed version.");
        kind = UpdateInstallResult.KindOf(await new WindowsInstallerRunner().RunAsync(command.MsiPath, Path.ChangeExtension(command.MsiPath, ".log")));
    }
}
catch (Exception)
{
    // Any failure before or inside the install leaves Failed for the next start.
}
UpdateResultStore.Write(dataRoot, new UpdateInstallResult(kind, command.Version.ToString(3)));

if (UpdateResultStore.TakeReopenRequest(dataRoot) | command.Relaunch)
{
    var installed = Path.Combine(localAppData, "Programs", "Evnevan Player", "Evnevan.exe");
    try
    {
        var launcher = new WindowsAppLauncher(localAppData, UpdateRuntimeTrust.Publisher);
        launcher.ValidateFixedPath(installed);
        launcher.LaunchFixedPath(installed);
    }
    catch (Exception)
    {
        // The user opens Evnevan from the Start menu; the result is shown then.
    }
}
return kind == UpdateInstallResultKind.Success ? 0 : 1;
