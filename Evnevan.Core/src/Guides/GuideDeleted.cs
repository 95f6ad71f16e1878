/*
 * Immutable record wrapping a single boolean, Deleted, returned as a result value.
 */
namespace Evnevan.Core.Guides;

public sealed record GuideDeleted(bool Deleted);
