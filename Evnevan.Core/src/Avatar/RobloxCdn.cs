using System.Collections.Frozen;
using System.Text.RegularExpressions;

namespace Evnevan.Core.Avatar;

/// <summary>
/// Validates Roblox CDN references and derives the only subdomain a
/// plain content hash can live on.
///
/// A hash-only reference carries no host, so the host is derived from the
/// hash itself and only the CDN's own nodes are ever accepted.
/// </summary>
public static partial class RobloxCdn
{
    public const int MaxReferenceLength = 200;

    /// <summary>Every host a hash reference may legitimately use.</summary>
    public static readonly FrozenSet<string> Hosts = Enumerable.Range(0, 8)
        .Select(digit => "t" + digit.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".rbxcdn.com")
        .ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    public static bool IsHash(string value) => value is not null && HashPattern().IsMatch(value);

    /// <summary>The CDN node that serves this hash.</summary>
    public static string HostFor(string hash)
    {
        if (!IsHash(hash))
        {
            throw new ArgumentException("Not a Roblox CDN hash.", nameof(hash));
        }

        // The seed 31 is folded with every character of the hash, so any single changed character
        // can move the hash to another node.
        var sum = 31;
        foreach (var ch in hash)
        {
            sum ^= ch;
        }
        // XOR of non-negative chars stays non-negative, so sum % 8 is always 0 to 7 and lands on
        // one of the eight Hosts.
        return "t" + (sum % 8).ToString(System.Globalization.CultureInfo.InvariantCulture) + ".rbxcdn.com";
    }

    public static bool TryUri(string reference, out Uri uri)
    {
        uri = null!;
        if (string.IsNullOrEmpty(reference) || reference.Length > MaxReferenceLength)
        {
            return false;
        }

        if (IsHash(reference))
        {
            // Constructed in code: a bare hash must never become the request host.
            uri = new Uri("https://" + HostFor(reference) + "/" + reference, UriKind.Absolute);
            return true;
        }

        if (!Uri.TryCreate(reference, UriKind.Absolute, out var parsed) || !IsAllowed(parsed))
        {
            return false;
        }

        if (parsed.Query.Length != 0 || parsed.Fragment.Length != 0)
        {
            return false;
        }

        var path = parsed.AbsolutePath;
        // The path must be exactly "/" plus a hash, with no further segments.
        if (path.Length < 2 || path[0] != '/' || !IsHash(path[1..]))
        {
            return false;
        }

        uri = parsed;
        return true;
    }

    public static bool TryFileUrl(string url, out Uri uri)
    {
        uri = null!;
        if (string.IsNullOrEmpty(url)
            || url.Length > MaxReferenceLength
            || !Uri.TryCreate(url, UriKind.Absolute, out var parsed)
            || !IsAllowed(parsed))
        {
            return false;
        }

        if (parsed.Query.Length != 0 || parsed.Fragment.Length != 0)
        {
            return false;
        }

        var segments = parsed.AbsolutePath.Split('/');
        // "/a/b" splits into "", "a", "b"; the empty first entry confirms the leading slash.
        if (segments.Length < 2 || segments[0].Length != 0)
        {
            return false;
        }

        foreach (var segment in segments.Skip(1))
        {
            if (segment.Length == 0
                || segment is "." or ".."
                || !segment.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_'))
            {
                return false;
            }
        }

        uri = parsed;
        return true;
    }

    /// <summary>
    /// Only DNS names on port 443 with no user info qualify; IP literals never match Hosts.
    /// </summary>
    public static bool IsAllowed(Uri uri) =>
        uri.IsAbsoluteUri
        && uri.Scheme == Uri.UriSchemeHttps
        && uri.IsDefaultPort
        && uri.UserInfo.Length == 0
        && uri.HostNameType == UriHostNameType.Dns
        && Hosts.Contains(uri.Host);

    /// <summary>
    /// \z rather than $ so a trailing newline cannot slip through the match.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9-]{32,39}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex HashPattern();
}
