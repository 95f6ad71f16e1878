using System.Security.Cryptography;
using Evnevan.Core.Security;
using Microsoft.Win32.SafeHandles;

namespace Evnevan.Update;

/// <summary>
/// Who may sign what the updater installs and launches: the Authenticode signer whose public key
/// hashes (SHA-256 of the SubjectPublicKeyInfo, hex) are pinned, or, in a feed-only build, the
/// signed feed alone. Without release trust nothing is configured and nothing is trusted.
/// </summary>
public sealed class UpdatePublisher
{
    private UpdatePublisher(bool configured, bool feedOnly, IReadOnlyList<string> pins)
    {
        Configured = configured;
        FeedOnly = feedOnly;
        Pins = pins;
    }

    public bool Configured { get; }
    public bool FeedOnly { get; }
    public IReadOnlyList<string> Pins { get; }

    public static UpdatePublisher Of(ReleaseTrust? trust) => trust is null
        ? new(false, false, [])
        : new(trust.FeedOnly || trust.SignerSpkiSha256.Count > 0, trust.FeedOnly, trust.SignerSpkiSha256);

    public static UpdatePublisher Pinned(IEnumerable<string> spkiSha256)
    {
        var pins = spkiSha256.ToArray();
        return new(pins.Length > 0, false, pins);
    }

    /// <summary>Authenticode on the open file, then its signer's key against the pins (Windows only).</summary>
    public bool SignedByPinnedPublisher(string path, SafeFileHandle handle)
    {
        if (!Configured || Pins.Count == 0) return false;
        using var certificate = WinTrustSigner.Verify(path, handle);
        var key = Convert.ToHexString(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));
        return Pins.Any(pin => string.Equals(pin, key, StringComparison.OrdinalIgnoreCase));
    }
}
