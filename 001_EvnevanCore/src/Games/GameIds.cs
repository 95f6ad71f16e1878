using System.Text.RegularExpressions;

namespace Evnevan.Core.Games;

/// <summary>
/// Roblox ids as the clients accept them: 1 to 20 digits without a leading zero.
/// </summary>
public static partial class GameIds
{
    public static bool IsUniverseId(string? value) => value is not null && IdPattern().IsMatch(value);

    public static bool IsPlaceId(string? value) => value is not null && IdPattern().IsMatch(value);

    [GeneratedRegex(@"^[1-9][0-9]{0,19}\z", RegexOptions.CultureInvariant)]
    private static partial Regex IdPattern();
}
