/*
 * Immutable snapshot of a claimed ready artifact, with its hash, version and feed bytes.
 */
namespace Evnevan.Update;

public sealed record ReadyUpdateClaim(
    string OperationId,
    string Path,
    long Size,
    string Sha256,
    Version Version,
    ReadOnlyMemory<byte> Feed);
