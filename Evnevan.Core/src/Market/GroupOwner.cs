namespace Evnevan.Core.Market;

/// <summary>Owner of a group.</summary>
public sealed record GroupOwner(
    string UserId,
    string Username,
    string DisplayName,
    bool Verified);
