/*
 * Loads release trust settings once from the entry assembly's metadata attributes and picks
 * signature verifiers from them. Resolve keeps only keys starting with "Evnevan.Update." and
 * passes them to the dictionary-based overload, and Required checks one URL. Both verifier
 * factories return feed-only verifiers when the UpdatePublisher built from the trust is FeedOnly,
 * and otherwise an MSI signature verifier given its pins.
 */
using System.Security.Cryptography;
using System.Reflection;

namespace Evnevan.Update;

public sealed record ReleaseTrust(
    Uri FeedUrl,
    Uri RecoveryUrl,
    IReadOnlyDictionary<string, RSA> FeedKeys,
    IReadOnlyList<string> SignerSpkiSha256,
    bool FeedOnly = false);

public static partial class UpdateRuntimeTrust
{
    /// <summary>
    /// Lazy runs Resolve on first access only and caches the result, including null, for the rest
    /// of the process.
    /// </summary>
    private static readonly Lazy<ReleaseTrust?> current = new(() => Resolve(Assembly.GetEntryAssembly()));

    public static ReleaseTrust? Current => current.Value;
    public static IReadOnlyList<string> SignerSpkiSha256 => Current?.SignerSpkiSha256 ?? Array.Empty<string>();
    public static Uri? OfficialDownloadUrl => Current?.RecoveryUrl;
    public static UpdatePublisher Publisher => UpdatePublisher.Of(Current);
    public static IUpdateSignatureVerifier DownloadVerifier(ReleaseTrust? trust)
    {
        var publisher = UpdatePublisher.Of(trust);
        return publisher.FeedOnly ? new FeedOnlyDownloadVerifier(trust) : new EvnevanMsiSignatureVerifier(publisher.Pins);
    }
    public static IUpdateSignatureVerifier InstallVerifier(ReleaseTrust? trust, UpdaterCommand command)
    {
        var publisher = UpdatePublisher.Of(trust);
        return publisher.FeedOnly ? new FeedOnlyInstallVerifier(trust, command) : new EvnevanMsiSignatureVerifier(publisher.Pins);
    }

    public static ReleaseTrust? Resolve(Assembly? assembly)
    {
        Dictionary<string, string?>? metadata;
        // ToDictionary throws ArgumentException on a repeated key, so duplicate update metadata
        // yields no trust; a null assembly leaves metadata null.
        try { metadata = assembly?.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false).Cast<AssemblyMetadataAttribute>().Where(a => a.Key.StartsWith("Evnevan.Update.", StringComparison.Ordinal)).ToDictionary(a => a.Key, a => a.Value, StringComparer.Ordinal); }
        catch (ArgumentException) { return null; }
        return Resolve(metadata);
    }

    private static Uri Required(string name, IReadOnlyDictionary<string, string?> metadata)
    {
        // A missing name throws KeyNotFoundException from the indexer, and a null value throws
        // InvalidDataException.
        var raw = metadata[name] ?? throw new InvalidDataException();
        if (raw.Any(char.IsWhiteSpace) || raw.IndexOfAny(new[] { '%', '\\', '?', '#' }) >= 0 ||
            raw.Contains("/../") || raw.Contains("/./") || !Uri.TryCreate(raw, UriKind.Absolute, out var value) ||
            value.Scheme != "https" || value.UserInfo.Length != 0 || value.IsLoopback)
            throw new InvalidDataException();
        return value;
    }

}
