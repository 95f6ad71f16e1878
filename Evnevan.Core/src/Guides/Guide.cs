using System;
using System.Collections.Generic;

namespace Evnevan.Core.Guides;

/// <summary>
/// A user-owned collection of universe cards grouped into sections, with
/// pinning, per-card progress state, and optional named checklists. A guide
/// created from a universe ties back through <see cref="LinkedUniverseIds"/>.
/// </summary>
/// <param name="Progress">Toggle keys ("CardId/Condition") mapped to their done state.</param>
/// <param name="Counters">User-added numeric trackers, shiny tallies and the like.</param>
public sealed record Guide(
    string Id,
    string Title,
    string? Source,
    GuideBoard Board,
    IReadOnlyList<string> PinnedCardIds,
    IReadOnlyDictionary<string, bool> Progress,
    IReadOnlyList<Checklist> Checklists,
    IReadOnlyList<Counter> Counters,
    string? Notes,
    IReadOnlyList<string> LinkedUniverseIds,
    string? CreatedAt,
    string? UpdatedAt);
