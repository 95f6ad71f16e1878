namespace Evnevan.Core.Guides;

/// <summary>
/// A named numeric tracker on a guide, the count-up style that doesn't fit
/// boolean task progress. Examples are a shiny tally or a pokédex
/// completion count: a running <see cref="Count"/> against an optional
/// <see cref="Goal"/>, advanced by <see cref="Step"/>. <see cref="Unit"/>
/// carries the noun shown under the count.
/// </summary>
public sealed record Counter(
    string Id,
    string Name,
    long Count,
    long? Goal,
    long Step,
    string Unit);
