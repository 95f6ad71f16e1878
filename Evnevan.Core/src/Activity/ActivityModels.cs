namespace Evnevan.Core.Activity;

/// <summary>One recorded play session.</summary>
public sealed record Session(
    string Id,
    string PlaceId,
    string UniverseId,
    string StartedAt,
    string EndedAt,
    long Seconds);

/// <summary>The resolved server for one session.</summary>
public sealed record ServerSeen(
    string SessionId,
    string PlaceId,
    string UniverseId,
    GameServer Server);

/// <summary>
/// Whether a client is running, and the open session if one has been recorded.
/// </summary>
public sealed record CurrentActivity(bool RobloxRunning, Session? Session);
