namespace Evnevan.Core.Market;

/// <summary>One catalogue search: the words, the category and order, and the cursor of the page
/// (empty for the first).</summary>
public sealed record MarketQuery(
    string Keyword,
    string Category,
    string Sort,
    string Cursor);
