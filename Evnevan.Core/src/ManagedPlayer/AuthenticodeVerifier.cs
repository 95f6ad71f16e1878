/*
 * Checks that a path names the Roblox Player executable on Windows, and that its Authenticode
 * signature verifies with a certificate naming Roblox Corporation. Path checks run first. The file
 * is then opened and its handle is passed to WinTrustSigner together with the path. Both the
 * certificate's common name and its organization must match exactly, and any failure throws
 * InvalidDataException.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Evnevan.Core.Security;

namespace Evnevan.Core.ManagedPlayer;

/// <summary>Authenticode validation through WinVerifyTrust, then the publisher named by the platform certificate.</summary>
public sealed class AuthenticodeVerifier : IPlayerSignatureVerifier
{
    /// <summary>
    /// The organization must be a whole comma-separated attribute, so a subject with "O=Roblox
    /// Corporation Ltd" does not match.
    /// </summary>
    private static readonly Regex Organization = new(
        """(?:\A|,\s*)O=Roblox Corporation(?:\s*,|\z)""", RegexOptions.CultureInvariant);

    public void VerifyRobloxPlayer(string exePath)
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(exePath) ||
            !Path.GetFileName(exePath).Equals(CoreService.PlayerExecutable, StringComparison.OrdinalIgnoreCase) ||
            (File.GetAttributes(exePath) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("A trusted Roblox Player executable is required.");

        // Holding the stream open with FileShare.Read keeps other writers out of the file until
        // verification finishes.
        using var handle = new FileStream(exePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var certificate = WinTrustSigner.Verify(exePath, handle.SafeFileHandle);
        var commonName = certificate.GetNameInfo(X509NameType.SimpleName, false);
        var subject = certificate.SubjectName.Decode(X500DistinguishedNameFlags.UseCommas);
        if (!string.Equals(commonName, "Roblox Corporation", StringComparison.Ordinal) ||
            !Organization.IsMatch(subject))
            throw new InvalidDataException("Roblox Player publisher is not Roblox Corporation.");
    }
}
