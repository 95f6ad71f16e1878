/*
 * Holds when a report was observed, with its loaded and denied entries.
 */
namespace Evnevan.Core.Activity;
public sealed record AppliedReport(
    string ObservedAt,
    IReadOnlyList<string> Loaded,
    IReadOnlyList<string> Denied);
