// The Roblox user an answer names is the avatar's target under another name: one record serves both.
global using RobloxUser = Evnevan.Core.Avatar.AvatarTarget;

namespace Evnevan.Core.Avatar;

/// <summary>The state Roblox reports for a user's 3D avatar; Completed carries the CDN url.</summary>
/// <param name="State">Error, Completed, InReview, Pending, Blocked or TemporarilyUnavailable.</param>
/// <param name="ImageUrl">The 3D manifest on the Roblox CDN, for Completed only.</param>
public sealed record Avatar3dState(string State, Uri? ImageUrl);

/// <summary>The state Roblox reports for one user's picture; Completed carries its url.</summary>
/// <param name="State">Error, Completed, InReview, Pending, Blocked or TemporarilyUnavailable.</param>
/// <param name="ImageUrl">The picture on an avatar CDN, for Completed only.</param>
public sealed record UserPictureState(string State, string? ImageUrl);

/// <summary>Which picture of a user: the full avatar (420×420) or the headshot (150×150).</summary>
public enum UserPicture
{
    Avatar,
    Headshot,
}
