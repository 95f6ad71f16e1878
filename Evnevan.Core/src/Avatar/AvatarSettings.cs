namespace Evnevan.Core.Avatar;

/// <summary>
/// Per-repository avatar policy.
/// </summary>
/// <param name="Show">Whether avatars are shown.</param>
/// <param name="Username">
/// Optional account name to use for the avatar.
/// </param>
public sealed record AvatarSettings(bool Show, string? Username)
{
    /// <summary>Default: show = true, no username hint.</summary>
    public static readonly AvatarSettings Default = new(true, null);
}
