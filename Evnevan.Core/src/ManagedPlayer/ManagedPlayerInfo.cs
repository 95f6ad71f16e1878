using System.Collections.Generic;

namespace Evnevan.Core.ManagedPlayer;

/// <summary>Persistierter Job-Status.</summary>
public sealed record PlayerJobStatus(
    string OperationId,
    string Phase,
    long ReceivedBytes,
    long? TotalBytes,
    string? AvailableVersion,
    string? InstalledId,
    string? Error);

/// <summary>
///     UI-Anzeige der managedPlayer-Installationen und des persistierten Job-Status.
/// </summary>
public sealed record ManagedPlayerInfo(
    IReadOnlyList<string> InstalledIds,
    string? SelectedId,
    bool UpdateAvailable,
    string? AvailableVersion,
    PlayerJobStatus? Job);
