using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Evnevan.Core.Activity;
using Evnevan.Core.Games;

namespace Evnevan.Core.Social;

/// <summary>
/// The checks every value to or from the Evnevan service passes, and the one way its JSON is
/// written and read.
/// </summary>
public static partial class SocialJson
{
    /// <summary>camelCase names, as the service writes them.</summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web);

    /// <summary>The scene ids a pack may ship, and so the ones flair may name.</summary>
    public static IReadOnlySet<string> Scenes { get; } =
        FrozenSet.ToFrozenSet(PackManifest.Scenes, StringComparer.Ordinal);

    /// <summary>A Roblox user or universe id: the same digits as every Roblox id.</summary>
    public static bool IsRobloxId([NotNullWhen(true)] string? value) => GameIds.IsUniverseId(value);

    /// <summary>An Evnevan user id: 1 to 100 letters, digits, dashes and underscores.</summary>
    public static bool IsEvnevanId([NotNullWhen(true)] string? value) => value is not null && EvnevanId().IsMatch(value);

    /// <summary>A colour as <c>#RRGGBB</c>.</summary>
    public static bool IsHexColor([NotNullWhen(true)] string? value) => value is not null && HexColor().IsMatch(value);

    /// <summary>
    /// One line of shown text: not blank, at most <paramref name="maxChars"/> characters, and no
    /// control character (so no line break).
    /// </summary>
    public static bool IsLine([NotNullWhen(true)] string? text, int maxChars) =>
        text is not null && text.Length <= maxChars && !string.IsNullOrWhiteSpace(text) && !text.Any(char.IsControl);

    /// <summary>
    /// A timestamp with its zone (ISO 8601, as a page or the service writes it) as a UTC stamp in
    /// <see cref="LogLine.StampFormat"/>; null for anything else.
    /// </summary>
    public static string? Time(string? text) =>
        text is not null && IsoTime().IsMatch(text)
        && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)
            ? LogLine.FormatUtc(time) : null;

    /// <summary>
    /// Whether an address, exactly as given, is an https page on <paramref name="host"/> itself:
    /// no other port, no user name, no blank or control character.
    /// </summary>
    public static bool IsStripeAddress(string address, string host) =>
        address is not null
        && address.StartsWith("https://" + host + "/", StringComparison.Ordinal)
        && !address.Any(ch => char.IsControl(ch) || char.IsWhiteSpace(ch) || ch == '\\')
        && Uri.TryCreate(address, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps && uri.Host == host && uri.IsDefaultPort && uri.UserInfo.Length == 0;

    [GeneratedRegex(@"^[A-Za-z0-9_-]{1,100}\z", RegexOptions.CultureInvariant)]
    private static partial Regex EvnevanId();

    [GeneratedRegex(@"^#[0-9A-Fa-f]{6}\z", RegexOptions.CultureInvariant)]
    private static partial Regex HexColor();

    [GeneratedRegex(@"^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(?:\.[0-9]{1,7})?(?:Z|[+-][0-9]{2}:[0-9]{2})\z", RegexOptions.CultureInvariant)]
    private static partial Regex IsoTime();
}
