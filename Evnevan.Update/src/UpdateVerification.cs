/*
 * Turns a signed update feed into a VerifiedRelease. Verify reads a JSON envelope of base64
 * payload, key id and signature. It checks an RSA-PSS SHA-256 signature over the decoded payload
 * bytes with the key named by the id. It then hands the payload to Parse, which enforces a strict
 * schema and attaches a copy of the envelope as Feed. Both methods wrap listed library exceptions
 * in InvalidDataException, while their own InvalidDataExceptions pass through unchanged.
 * RequireFields demands an exact set of object properties, so later GetProperty calls cannot miss.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Evnevan.Core;

namespace Evnevan.Update;

public static class ReleaseFeedParser
{
    public static VerifiedRelease Parse(ReadOnlySpan<byte> payload, Uri feedUri)
    {
        try
        {
            // JsonDocument.Parse takes memory rather than a span, so the payload is copied into an
            // array first.
            using var document = JsonDocument.Parse(payload.ToArray());
            JsonElement root = document.RootElement;
            RequireFields(root, "schemaVersion", "channel", "version", "publishedAt", "notes", "msi", "zip");
            // A non-numeric schemaVersion makes GetInt32 throw, which the catch below turns into a
            // malformed-payload error.
            if (root.GetProperty("schemaVersion").GetInt32() != 1 || Text(root, "channel") != "stable")
                throw Invalid("Unsupported release schema or channel.");
            string versionText = Text(root, "version");
            if (!Regex.IsMatch(versionText, "\\A(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\z")
                || !Version.TryParse(versionText, out Version? version))
                throw Invalid("Invalid release version.");
            DateTimeOffset publishedAt = root.GetProperty("publishedAt").GetDateTimeOffset();
            // Allows up to 24 hours of clock skew ahead of the local UTC time.
            if (publishedAt > DateTimeOffset.UtcNow.AddHours(24)) throw Invalid("Release publication is too far in the future.");
            string[] notes = root.GetProperty("notes").EnumerateArray()
                .Select(n => n.GetString() ?? throw Invalid("Invalid release note.")).ToArray();
            // At most 8 notes, each at most 180 characters, with no angle brackets or control
            // characters.
            if (notes.Length > 8 || notes.Any(n => n.Length > 180 || n.Any(c => c is '<' or '>' || char.IsControl(c))))
                throw Invalid("Invalid release notes.");

            UpdateArtifact Artifact(string name)
            {
                JsonElement item = root.GetProperty(name);
                RequireFields(item, "url", "size", "sha256");
                string url = Text(item, "url");
                // Rejects characters that Uri would normalise or that add a query or fragment. It
                // requires HTTPS on the feed's host, compared by IdnHost ignoring case, and on the
                // feed's port, with no user info.
                if (url.Any(char.IsWhiteSpace) || url.Contains('%') || url.Contains('\\') || url.Contains('?') || url.Contains('#')
                    || !Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps
                    || !string.Equals(uri.IdnHost, feedUri.IdnHost, StringComparison.OrdinalIgnoreCase)
                    || uri.Port != feedUri.Port || uri.UserInfo.Length != 0)
                    throw Invalid("Invalid artifact origin or URL.");
                // For version "1.4.0" and name "msi", the path must start with
                // "/downloads/releases/1.4.0/" and end with ".msi".
                string prefix = "/downloads/releases/" + versionText + "/";
                if (!uri.AbsolutePath.StartsWith(prefix, StringComparison.Ordinal)
                    || !uri.AbsolutePath.EndsWith("." + name, StringComparison.Ordinal)
                    || url.Contains("/../", StringComparison.Ordinal) || url.Contains("/./", StringComparison.Ordinal))
                    throw Invalid("Invalid artifact path.");
                long size = item.GetProperty("size").GetInt64();
                string sha = Text(item, "sha256");
                // Size must be 1 byte to 512 MiB, and the hash exactly 64 hex digits in either
                // case.
                if (size is < 1 or > 536870912 || !Regex.IsMatch(sha, "\\A[0-9a-fA-F]{64}\\z"))
                    throw Invalid("Invalid artifact size or hash.");
                return new UpdateArtifact(uri, size, sha);
            }

            // Runs before Artifact is first called below, so the host and port comparisons never
            // see an unchecked feed URI.
            if (feedUri is null || !feedUri.IsAbsoluteUri || feedUri.Scheme != Uri.UriSchemeHttps || feedUri.UserInfo.Length != 0)
                throw Invalid("Invalid feed origin.");
            // The MSI artifact is validated before the ZIP, so an MSI error is reported first.
            return new VerifiedRelease(version, publishedAt, Array.AsReadOnly(notes), Artifact("msi"), Artifact("zip"));
        }
        catch (Exception exception) when (exception is JsonException or FormatException or InvalidOperationException
            or OverflowException or ArgumentException)
        {
            throw new InvalidDataException("Malformed release payload.", exception);
        }
    }

    /// <summary>
    /// A JSON null yields null and is rejected. Non-string kinds make GetString throw
    /// InvalidOperationException instead.
    /// </summary>
    internal static string Text(JsonElement element, string name) =>
        element.GetProperty(name).GetString() ?? throw Invalid("Null JSON string.");
    internal static void RequireFields(JsonElement element, params string[] expected)
    {
        if (element.ValueKind != JsonValueKind.Object) throw Invalid("Expected a JSON object.");
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (JsonProperty property in element.EnumerateObject())
            if (!seen.Add(property.Name) || !Array.Exists(expected, field => field == property.Name))
                throw Invalid("Duplicate or unexpected JSON field.");
        // Each name was added once and every name is expected, so a short count means a field is
        // missing. For example, url and size alone against url, size and sha256 give 2, not 3.
        if (seen.Count != expected.Length) throw Invalid("Missing JSON field.");
    }
    private static InvalidDataException Invalid(string message) => new(message);
}

public static class ReleaseFeedVerifier
{
    public static VerifiedRelease Verify(byte[] envelope, Uri feedUri, IReadOnlyDictionary<string, RSA> keys)
    {
        // Size is checked before any parsing work.
        if (envelope is null || envelope.Length > UpdateCheck.FeedLimit) throw new InvalidDataException("Update feed is too large or absent.");
        try
        {
            using var document = JsonDocument.Parse(envelope);
            JsonElement root = document.RootElement;
            ReleaseFeedParser.RequireFields(root, "payload", "keyId", "signature");
            byte[] payload = Convert.FromBase64String(ReleaseFeedParser.Text(root, "payload"));
            byte[] signature = Convert.FromBase64String(ReleaseFeedParser.Text(root, "signature"));
            // An unknown key id fails exactly like a bad signature. The signature covers the
            // decoded payload bytes, not the envelope text.
            if (!keys.TryGetValue(ReleaseFeedParser.Text(root, "keyId"), out RSA? key)
                || !key.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
                throw new InvalidDataException("Update feed signature is invalid.");
            // Feed keeps its own copy of the full envelope, independent of the caller's array.
            return ReleaseFeedParser.Parse(payload, feedUri) with { Feed = envelope.AsSpan().ToArray() };
        }
        catch (Exception exception) when (exception is JsonException or FormatException or InvalidOperationException
            or CryptographicException or ArgumentException)
        {
            throw new InvalidDataException("Malformed or untrusted update feed.", exception);
        }
    }
}
