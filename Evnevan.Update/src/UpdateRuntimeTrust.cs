using System.Security.Cryptography;

namespace Evnevan.Update;

/// <summary>
/// The release trust from the build's <c>Evnevan.Update.*</c> metadata: <c>FeedUrl</c> and
/// <c>RecoveryUrl</c> (https), one <c>FeedKey.&lt;keyId&gt;</c> per feed key (an RSA
/// SubjectPublicKeyInfo, base64), <c>SignerSpkiSha256</c> (the pinned signers' key hashes, hex,
/// separated by <c>;</c>) and <c>FeedOnly</c> (<c>true</c> when the packages carry no pinned
/// signature). Anything absent or malformed gives no trust, and the build does not update.
/// </summary>
public static partial class UpdateRuntimeTrust
{
    private const string Prefix = "Evnevan.Update.";

    private static ReleaseTrust? Resolve(IReadOnlyDictionary<string, string?>? metadata)
    {
        if (metadata is null) return null;
        try
        {
            var feed = Required(Prefix + "FeedUrl", metadata);
            var recovery = Required(Prefix + "RecoveryUrl", metadata);
            var keys = new Dictionary<string, RSA>(StringComparer.Ordinal);
            foreach (var (name, value) in metadata.Where(m => m.Key.StartsWith(Prefix + "FeedKey.", StringComparison.Ordinal)))
            {
                var key = RSA.Create();
                key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(value ?? ""), out _);
                keys.Add(name[(Prefix.Length + "FeedKey.".Length)..], key);
            }
            var feedOnly = metadata.TryGetValue(Prefix + "FeedOnly", out var feedOnlyValue) && feedOnlyValue is not null
                ? bool.Parse(feedOnlyValue)
                : false;
            var pins = metadata.TryGetValue(Prefix + "SignerSpkiSha256", out var pinned) && pinned is not null
                ? pinned.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                : [];
            if (keys.Count == 0 || keys.Keys.Any(k => k.Length == 0) || !feedOnly && pins.Length == 0 ||
                pins.Any(p => p.Length != 64 || !p.All(char.IsAsciiHexDigit)))
                return null;
            return new ReleaseTrust(feed, recovery, keys, pins, feedOnly);
        }
        catch (Exception exception) when (exception is InvalidDataException or KeyNotFoundException or FormatException or CryptographicException)
        {
            return null;
        }
    }
}
