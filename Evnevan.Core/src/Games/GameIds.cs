using Evnevan.Core.Avatar;

namespace Evnevan.Core.Games;

/// <summary>
/// Roblox ids as the clients accept them: 1 to 20 digits without a leading zero, the rule
/// <see cref="AvatarRules.IsUserId"/> holds for every Roblox id.
/// </summary>
public static class GameIds
{
    public static bool IsUniverseId(string? value) => value is not null && AvatarRules.IsUserId(value);

    public static bool IsPlaceId(string? value) => value is not null && AvatarRules.IsUserId(value);
}
