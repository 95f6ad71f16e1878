/*
 * An immutable snapshot of three window flags, compared by value as a record.
 */
namespace Evnevan.Desktop.Rpc;

public sealed record WindowState(bool Maximized, bool Focused, bool Visible);
