using System.Collections.Generic;

namespace Evnevan.Core.Guides;

/// <summary>List-row summary of one guide.</summary>
/// <param name="FetchedAt">When this guide was last fetched; null for a guide
/// that has not been fetched.</param>
public sealed record GuideSummary(
    string Id,
    string Title,
    string? Source,
    int CardCount,
    int PinnedCount,
    IReadOnlyList<string> LinkedUniverseIds,
    string? UpdatedAt,
    string? FetchedAt);
