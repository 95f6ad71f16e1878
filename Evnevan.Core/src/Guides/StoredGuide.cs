using System.Collections.Generic;
using System.Text.Json;

namespace Evnevan.Core.Guides;

/// <summary>
/// The parsed reference data for one guide: the guide itself together with whatever it binds to on
/// Trello.
/// </summary>
public sealed record StoredGuide(Guide Guide, TrelloSync Trello);

/// <summary>
/// A document under the guides folder that refused to parse, with the reason it was rejected.
/// </summary>
public sealed record GuideFileProblem(string FileName, string Reason, bool Unreadable = false);

/// <summary>
/// One guide document paired with what the library table needs to show it.
/// </summary>
public sealed record GuideIndexEntry(GuideSummary Summary, string ShortLink, IReadOnlyList<string> CoverIds);
