using Microsoft.Win32.SafeHandles;

namespace Evnevan.Update
{
    public static class PortableInstall
    {
        public static async Task<UpdateInstallResultKind> RunAsync(ReadyUpdateClaim claim, IInstallerRunner installer, IUpdateSignatureVerifier verifier, IMsiVersionReader versionReader)
        {
            var path = claim.Path;
            var lease = claim.Lease;
            using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
            using var parentHandle = new SafeFileHandle(lease.ParentHandle.DangerousGetHandle(), ownsHandle: false);
            if (source.Length != claim.Expected.SizeBytes)
                throw new InvalidDataException("update size mismatch");

            var version = versionReader.GetPackageVersion(path);
            if (version != claim.Expected.ProductVersion) throw new InvalidDataException("package version mismatch");
            await verifier.VerifyAsync(path).ConfigureAwait(false);

            var childArguments = @"/i """ + path + @""" /passive /norestart";
            var exitCode = await installer.StartAsync(path, childArguments, lease).ConfigureAwait(false);
            if (exitCode == 0) return UpdateInstallResultKind.Success;
            if (exitCode == 1603) throw new MsiConflictException(claim.Expected.ProductVersion);
            throw new InstallerFailedException(exitCode);
        }
    }
}
