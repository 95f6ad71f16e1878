namespace Evnevan.Core.Accounts;

/// <summary>One known Roblox account.</summary>
/// <param name="UserId">Its numeric ID, as a string.</param>
/// <param name="Username">The account's login name.</param>
/// <param name="DisplayName">The name players see on this account.</param>
/// <param name="Headshot">The account's profile picture reference.</param>
/// <param name="FirstSeenAt">When this account was first recorded.</param>
/// <param name="LastSeenAt">When this account was last seen.</param>
/// <param name="SignedInAt">When that account signed in.</param>
public sealed record RobloxAccount(
    string UserId,
    string Username,
    string DisplayName,
    string Headshot,
    string FirstSeenAt,
    string LastSeenAt,
    string SignedInAt,
    bool Pro);

/// <summary>
/// The known accounts and which one is active.
/// </summary>
/// <param name="Accounts">Every known account.</param>
/// <param name="ActiveUserId">The ID of the active account.</param>
/// <param name="OnThisPc">The account on this PC, if any.</param>
/// <param name="CanSignIn">Whether signing in is possible.</param>
public sealed record AccountsList(
    IReadOnlyList<RobloxAccount> Accounts,
    string ActiveUserId,
    RobloxAccount? OnThisPc,
    bool CanSignIn);

/// <summary>The active account.</summary>
/// <param name="UserId">Who it is.</param>
/// <param name="Username">The login name.</param>
/// <param name="DisplayName">The name players see.</param>
public sealed record ActiveAccount(string UserId, string Username, string DisplayName)
{
    /// <summary>
    /// Only the identity fields carry over; the headshot, the three timestamps and Pro are dropped,
    /// so the full account cannot be rebuilt from the result.
    /// </summary>
    public static ActiveAccount From(RobloxAccount account) =>
        new(account.UserId, account.Username, account.DisplayName);
}
