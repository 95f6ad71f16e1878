using System;
using System.Security.Cryptography;
using System.Text;

namespace Evnevan.Core.Activity;

/// <summary>
/// A session as Evnevan tracks it: `Session` plus the account it was attributed to.
/// `UserId` is the Roblox user ID, not the username.
/// </summary>
public sealed record TrackedSession(
    string Id,
    string LogFile,
    string JobId,
    DateTimeOffset JoinedAt,
    string? PlaceId,
    string? UniverseId,
    DateTimeOffset StartedAt,
    DateTimeOffset? EndedAt)
{
    /// <summary>
    /// The Roblox UserId of the account the session was attributed to.
    /// </summary>
    public string UserId { get; init; }

    /// <summary>
    /// The session's seconds, `EndedAt - StartedAt` (0 while open). Computed, not stored, so the two can't disagree.
    /// </summary>
    public long Seconds => EndedAt is { } e && e > StartedAt
        ? (long)Math.Round((e - StartedAt).TotalSeconds, MidpointRounding.AwayFromZero)
        : 0;

    /// <summary>
    /// A session's stable identity from its log file, job ID, and join instant:
    /// `sha256(logFile \n jobId \n joinedAt)`, first 32 hex chars,
    /// which is why the same log produces the same session ID on every import.
    /// </summary>
    public static string MakeId(string logFile, string jobId, DateTimeOffset joinedAt)
    {
        // The ID depends on this exact text, including the field order, the newline separators and
        // FormatUtc's output. Changing any of them gives every session a new ID, so a re-imported
        // log would no longer match its earlier sessions.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"{logFile}\n{jobId}\n{LogLine.FormatUtc(joinedAt)}"));
        // SHA-256 gives 32 bytes, which is 64 hex chars. Keeping 32 chars keeps the first 16 bytes
        // (128 bits). Lowercase is part of the ID too.
        return Convert.ToHexStringLower(bytes)[..32];
    }

    /// <summary>
    /// The tracked session as a plain `Session`.
    /// </summary>
    public Session ToSession() =>
        new(Id, PlaceId, UniverseId,
            LogLine.FormatUtc(StartedAt),
            EndedAt is { } e ? LogLine.FormatUtc(e) : null,
            Seconds);
}
