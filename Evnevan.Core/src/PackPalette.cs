/*
 * Immutable palette record: Accent and Base may be null; Tint cannot.
 */
namespace Evnevan.Core;

public sealed record PackPalette(string? Accent, string? Base, double Tint);
