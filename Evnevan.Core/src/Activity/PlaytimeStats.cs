namespace Evnevan.Core.Activity;

/// <summary>Time played, per game and in total, summed from the recorded sessions.</summary>
public sealed record PlaytimeStats(IReadOnlyList<GamePlaytime> Games, long TotalSeconds);

/// <summary>
/// One game's time played. <see cref="LastPlayedAt"/> is a UTC stamp in
/// <see cref="LogLine.StampFormat"/>, so ordinal order is chronological order.
/// </summary>
public sealed record GamePlaytime(string UniverseId, long TotalSeconds, string LastPlayedAt);
