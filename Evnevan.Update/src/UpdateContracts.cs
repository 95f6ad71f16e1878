/*
 * Immutable records for a checked release: version, publish time, notes, MSI and ZIP artifacts,
 * and the raw feed bytes.
 */
using System.Net.Http;

namespace Evnevan.Update;

public sealed record UpdateArtifact(Uri Url, long Size, string Sha256);
public sealed record VerifiedRelease(
    Version Version, DateTimeOffset PublishedAt, IReadOnlyList<string> Notes, UpdateArtifact Msi, UpdateArtifact Zip)
{
    public ReadOnlyMemory<byte> Feed { get; init; }
}
