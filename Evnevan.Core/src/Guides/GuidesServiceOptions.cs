using System;
using System.Net.Http;

namespace Evnevan.Core.Guides;

/// <summary>
/// Every setting is init-only and cannot change after construction. DataRoot, PublicRoot and
/// SuggestedPath must be set in the initializer. The per-board cover byte cap defaults to 64 MiB,
/// which is 67,108,864 bytes.
/// </summary>
public sealed class GuidesServiceOptions {
    /// <summary>Mutable data directory.</summary>
    public required string DataRoot { get; init; }
    /// <summary>Web root.</summary>
    public required string PublicRoot { get; init; }
    /// <summary>Board URL offered in "no cache built yet" responses.</summary>
    public required string SuggestedPath { get; init; }
    /// <summary>Override the HTTP handler.</summary>
    public HttpMessageHandler? Handler { get; init; }
    /// <summary>Override Trello options.</summary>
    public TrelloOptions? Trello { get; init; }
    /// <summary>Cache lifetime per board.</summary>
    public TimeSpan BoardCacheTime { get; init; } = TimeSpan.FromMinutes(30);
    /// <summary>Bounded fan-out for cover fetches.</summary>
    public int CoverConcurrency { get; init; } = 6;
    /// <summary>Cover downloads per board.</summary>
    public int MaxCoversPerBoard { get; init; } = 500;
    /// <summary>Cumulative cover byte cap per board.</summary>
    public long CoverBytesPerBoard { get; init; } = 64L * 1024 * 1024;
    /// <summary>Wall-clock cap for un-cached board work.</summary>
    public TimeSpan OperationBudget { get; init; } = TimeSpan.FromSeconds(95);
    /// <summary>
    /// Optional clock delegate, null unless supplied.
    /// </summary>
    public Func<DateTimeOffset>? Now { get; init; }
}
