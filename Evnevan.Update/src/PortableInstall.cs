/*
 * Verifies an update package named by a claim, runs it through the installer, and maps the exit
 * code to a result. Size, version and signature are checked in that order before launching; failed
 * installs throw instead of returning.
 */
namespace Evnevan.Update
{
    public static class PortableInstall
    {
        public static async Task<UpdateInstallResultKind> RunAsync(ReadyUpdateClaim claim, IInstallerRunner installer, IUpdateSignatureVerifier verifier, IMsiVersionReader versionReader)
        {
            var path = claim.Path;
            using var lease = new UpdatePathLease(Path.GetDirectoryName(path)!);
            // Sharing only read and delete keeps other writers out from the size check until the
            // install ends.
            using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
            if (source.Length != claim.Size)
                throw new InvalidDataException("update size mismatch");

            var version = versionReader.ReadVersion(path);
            if (version != claim.Version) throw new InvalidDataException("package version mismatch");
            await verifier.VerifyAsync(path).ConfigureAwait(false);

            var childArguments = @"/i """ + path + @""" /passive /norestart";
            var exitCode = await installer.StartAsync(path, childArguments, lease).ConfigureAwait(false);
            var result = UpdateInstallResult.KindOf(exitCode);
            if (result != UpdateInstallResultKind.Failed) return result;
            // Only a failed kind reaches here; code 1603 gets its own exception carrying the
            // claimed version.
            if (exitCode == 1603) throw new MsiConflictException(claim.Version);
            throw new InstallerFailedException(exitCode);
        }
    }
}
