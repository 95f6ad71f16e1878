namespace Evnevan.Core.Market;

/// <summary>A group's public profile, and the cached address of its emblem when there is one.</summary>
public sealed record GroupInfo(
    string Id,
    string Name,
    string Description,
    GroupOwner? Owner,
    long MemberCount,
    bool Verified)
{
    public string? EmblemUrl { get; init; }
}
