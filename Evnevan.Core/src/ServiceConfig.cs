using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Evnevan.Core;

/// <summary>
/// The service endpoints. They are build-stamped through
/// <see cref="AssemblyMetadataAttribute" /> entries — the API origin, the
/// Discord client id and the Roblox OAuth client id — never read from user
/// input.
/// </summary>
/// <remarks>
/// <para>
/// An entry that is absent or malformed yields a <see langword="null" />
/// member: defaults never travel with the exe. When the metadata is absent,
/// the members are null.
/// </para>
/// <para>
/// <paramref name="DiscordClientId" /> is the Discord application's public
/// client id. It travels beside <paramref name="ApiOrigin" />; the client
/// secret is never stamped. It is the identifier of a public application,
/// which is why it may travel in an executable while the secret may not.
/// </para>
/// </remarks>
/// <param name="ApiOrigin">
/// The API service's origin — <c>https://host[:port]</c>, or the loopback
/// form <c>http://127.0.0.1:port</c> — or <see langword="null" /> when the
/// stamp is absent or malformed.
/// </param>
/// <param name="DiscordClientId">
/// The Discord application client id, or <see langword="null" /> when the
/// stamp is absent or malformed. It is never a secret; see the type's
/// contract above.
/// </param>
/// <param name="RobloxOAuthClientId">
/// The Roblox OAuth 2.0 public application client id; see
/// <see cref="RobloxOAuthClientIdKey" />.
/// </param>
public sealed record ServiceConfig(string? ApiOrigin, string? DiscordClientId, string? RobloxOAuthClientId = null)
{
    /// <summary>The assembly-metadata key carrying <see cref="ApiOrigin" />.</summary>
    public const string ApiOriginKey = "Evnevan.ApiOrigin";

    /// <summary>The assembly-metadata key carrying <see cref="DiscordClientId" />.</summary>
    public const string DiscordClientIdKey = "Evnevan.DiscordClientId";

    /// <summary>The assembly-metadata key carrying <see cref="RobloxOAuthClientId" />.</summary>
    public const string RobloxOAuthClientIdKey = "Evnevan.RobloxOAuthClientId";

    /// <summary>
    /// True once both the API origin and a valid
    /// <see cref="RobloxOAuthClientId" /> are known.
    /// </summary>
    public bool SocialConfigured => ApiOrigin is not null && RobloxOAuthClientId is not null;

    /// <summary>Reads the stamps from the given assembly.</summary>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="assembly" /> is null.
    /// </exception>
    public static ServiceConfig FromAssembly(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);

        // The attributes are read once into an array, so the three lookups scan the same entries.
        var metadata = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().ToArray();
        string? origin = Value(metadata, ApiOriginKey);
        string? discord = Value(metadata, DiscordClientIdKey);
        string? roblox = Value(metadata, RobloxOAuthClientIdKey);

        // Each stamp is validated on its own. A malformed origin nulls only ApiOrigin and leaves
        // both client ids as read.
        return new ServiceConfig(
            ApiOrigin: IsApiOrigin(origin) ? origin : null,
            DiscordClientId: IsDiscordClientId(discord) ? discord : null,
            RobloxOAuthClientId: IsRobloxOAuthClientId(roblox) ? roblox : null);
    }

    /// <summary>
    /// Roblox OAuth 2.0 public client id — ASCII decimal digits only;
    /// <c>^[0-9]{10,32}\z</c>. Public value, read here via
    /// <see cref="AssemblyMetadataAttribute" />.
    /// </summary>
    public static bool IsRobloxOAuthClientId(string? value)
        => value is not null

           // \z anchors absolutely: $ would also match before a trailing
           // newline, and an assembly-metadata entry is a byte-exact stamp.
           && Regex.IsMatch(value, "^[0-9]{10,32}\\z", RegexOptions.CultureInvariant);

    // One RFC 1035 label, 1–63 characters, no leading or trailing hyphen.
    private const string Label = "[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?";
    /// <summary>
    /// A leading zero and port 0 never match, so ":080" and ":0" fail. Five digits still let
    /// 65536–99999 through, which the final range check rejects; ":8443" parses to 8443 and passes.
    /// </summary>
    private const string Port = "(?<port>[1-9][0-9]{0,4})";

    /// <summary>
    /// True for the only two origin shapes admitted:
    /// <c>https://host</c> with an optional port — a dotted hostname, or an
    /// IPv4 literal, which matches that shape; the port omitted or in
    /// 1–65535 — and <c>http://127.0.0.1:port</c> with a mandatory port in
    /// the same range. The path segment is deliberately absent: the origin
    /// is scheme, host, port and nothing else. Not a general URI parser —
    /// matches are ASCII and byte-exact.
    /// </summary>
    public static bool IsApiOrigin(string? value)
    {
        // Null is rejected before either pattern runs, since Regex.Match throws on a null input.
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        // Two anchored patterns, tried separately: the anchoring is what
        // keeps an embedded path from slipping through as "a prefix".
        var remote = Regex.Match(
            value,
            $"^https://(?<host>{Label}(?:\\.{Label})*)(?:\\:{Port})?\\z",
            RegexOptions.CultureInvariant);

        var loopback = Regex.Match(
            value,
            $"^http://127\\.0\\.0\\.1:{Port}\\z",
            RegexOptions.CultureInvariant);

        // The two patterns differ in scheme, so at most one succeeds. Both name their port group
        // "port", so the final check reads either one the same way.
        var match = remote.Success ? remote : loopback;

        if (!match.Success)
        {
            return false;
        }

        // A hostname is at most 253 characters; the label pattern alone
        // does not bound the total length.
        if (remote.Success && remote.Groups["host"].Length > 253)
        {
            return false;
        }

        // The pattern admits up to five digits, so ports above 65535 are
        // rejected here.
        return !match.Groups["port"].Success
               || int.Parse(
                   match.Groups["port"].ValueSpan,
                   System.Globalization.NumberStyles.None,
                   System.Globalization.CultureInfo.InvariantCulture) <= 65_535;
    }

    /// <summary>True for a Discord snowflake — a public application id.</summary>
    private static bool IsDiscordClientId(string? value)
        => value is not null

           // \z anchors absolutely: $ would also match before a trailing
           // newline, and an assembly-metadata entry is a byte-exact stamp.
           && Regex.IsMatch(value, "^[0-9]{17,20}\\z");

    /// <summary>
    /// The value of the single metadata entry with <paramref name="key" />, or
    /// null if there is none or the key is repeated — an ambiguous stamp is
    /// no stamp.
    /// </summary>
    private static string? Value(AssemblyMetadataAttribute[] metadata, string key)
    {
        // String == is ordinal and case-sensitive, so a key that differs only in case is not
        // found.
        var matches = metadata.Where(entry => entry.Key == key).ToArray();

        // Exactly one entry with the key yields its value. None, or two or more, yield null. A
        // single entry whose value is null also yields null, which every validator then rejects.
        return matches is [{ } only] ? only.Value : null;
    }
}
