using System.Collections.Generic;

namespace Evnevan.Core.Guides;

/// <summary>
/// A named checklist attached to a guide, e.g. "Missable shiny" holding short
/// shiny entries.
/// </summary>
public sealed record Checklist(
    string Id,
    string Title,
    IReadOnlyList<ChecklistItem> Items);
