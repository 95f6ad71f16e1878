using System.Text.RegularExpressions;
namespace Evnevan.Core;

/// <summary>
/// Input-validation helpers.
///
/// Provides source-generated <see cref="Regex"/> instances for repeated path and
/// identifier validation. Source-generated regexes eliminate per-call pattern
/// compilation and keep the constraints in one reviewable place.
/// </summary>
internal static partial class InputValidation
{
    /// <summary>
    /// Atomic-write/lock suffix matcher. Covers the same-directory atomic temp file
    /// names and the session log temp file. Tight to the known 32-hex-digit suffix
    /// forms so user data that happens to end in <c>.tmp</c> does not match.
    /// </summary>
    [GeneratedRegex(@"^(?:.*\.(?:evnevan-)?[0-9a-f]{32}\.tmp|\.highest-verified-[0-9a-f]{32}\.tmp|.+\.tmp-[0-9a-f]{32}|sessions\.jsonl\.tmp)\z", RegexOptions.CultureInvariant)]
    public static partial Regex TempArtifactNameRegex();

    /// <summary>
    /// Guard for filename slugs that become directory or file components. Allows
    /// ASCII letters, digits, underscore, and hyphen, 1 to 100 characters. Any input
    /// containing a path separator, NUL, or shell-relevant character does not match.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_-]{1,100}\z", RegexOptions.CultureInvariant)]
    public static partial Regex SafeNameRegex();

    /// <summary>
    /// Windows reserved device name rejection. Catches the bare names and the
    /// COM1-9 / LPT1-9 family case-insensitively.
    /// </summary>
    [GeneratedRegex(@"^(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex ReservedDeviceNameRegex();

    /// <summary>
    /// Filename matcher for structured JSON records about to be written into a known
    /// directory. An ASCII letter or digit followed by up to 63 letters, digits,
    /// underscores or hyphens, then <c>.json</c>.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9_-]{0,63}\.json\z", RegexOptions.CultureInvariant)]
    public static partial Regex JsonFileNameRegex();
}
