namespace Evnevan.Core.Guides;

/// <summary>A builtin suggestion not yet among the user's guides.</summary>
public sealed record SuggestedGuide(
    string UniverseId,
    string? ShortLink,
    string? Title);
