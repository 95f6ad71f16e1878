using System.Collections.Frozen;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Evnevan.Core.Games;

namespace Evnevan.Core.Market;

/// <summary>What the page may ask the market for, and the catalogue address a search becomes.</summary>
public static partial class MarketRules
{
    public const int PageSize = 30;
    public const int MaxKeyword = 50;
    public const string QueryMessage = "Send a search as keyword, category, sort and cursor, each as text.";
    public const string KeywordMessage = "Search for at most 50 characters of plain text.";
    public const string CategoryMessage = "Choose one of the market's categories.";
    public const string SortMessage = "Choose one of the market's orders.";
    public const string CursorMessage = "That page of results cannot be asked for.";
    public const string ItemMessage = "Send an item type (Asset or Bundle) and its id.";

    /// <summary>The catalogue's own category names.</summary>
    public static readonly FrozenSet<string> Categories = new[]
    {
        "All", "Accessories", "Clothing", "BodyParts", "Gear", "AvatarAnimations", "Collectibles"
    }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>The catalogue's orders, by name, with the number its search takes.</summary>
    public static readonly FrozenDictionary<string, int> Sorts = new Dictionary<string, int>
    {
        ["Relevance"] = 0, ["Favorited"] = 1, ["Sales"] = 2, ["Updated"] = 3, ["PriceAsc"] = 4, ["PriceDesc"] = 5
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>A Roblox id: 1 to 20 digits without a leading zero, the rule of every Roblox id.</summary>
    public static bool IsId(string? value) => GameIds.IsUniverseId(value);

    /// <summary>Reads <c>{keyword?, category?, sort?, cursor?}</c>; anything else, or a value outside
    /// the rules, fails with a message the page can show. Left out, a field is the first page of
    /// everything by relevance.</summary>
    public static MarketQuery QueryFrom(JsonElement args)
    {
        if (args.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException(QueryMessage);
        }
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var property in args.EnumerateObject())
        {
            if (property.Name is not ("keyword" or "category" or "sort" or "cursor")
                || property.Value.ValueKind != JsonValueKind.String
                || !fields.TryAdd(property.Name, property.Value.GetString()!))
            {
                throw new ArgumentException(QueryMessage);
            }
        }
        var keyword = fields.GetValueOrDefault("keyword", "").Trim();
        if (keyword.Length > MaxKeyword || keyword.Any(char.IsControl))
        {
            throw new ArgumentException(KeywordMessage);
        }
        var category = fields.GetValueOrDefault("category", "All");
        if (!Categories.Contains(category))
        {
            throw new ArgumentException(CategoryMessage);
        }
        var sort = fields.GetValueOrDefault("sort", "Relevance");
        if (!Sorts.ContainsKey(sort))
        {
            throw new ArgumentException(SortMessage);
        }
        var cursor = fields.GetValueOrDefault("cursor", "");
        if (cursor.Length > 0 && !CursorPattern().IsMatch(cursor))
        {
            throw new ArgumentException(CursorMessage);
        }
        return new MarketQuery(keyword, category, sort, cursor);
    }

    /// <summary>Reads exactly <c>{itemType, id}</c>, the type Asset or Bundle.</summary>
    public static (string ItemType, string Id) ItemFrom(JsonElement args)
    {
        if (args.ValueKind != JsonValueKind.Object
            || args.EnumerateObject().Count() != 2
            || !args.TryGetProperty("itemType", out var type)
            || type.ValueKind != JsonValueKind.String
            || type.GetString() is not ("Asset" or "Bundle")
            || !args.TryGetProperty("id", out var id)
            || id.ValueKind != JsonValueKind.String
            || !IsId(id.GetString()))
        {
            throw new ArgumentException(ItemMessage);
        }
        return (type.GetString()!, id.GetString()!);
    }

    /// <summary>The catalogue search for one page of a query.</summary>
    public static Uri SearchUri(MarketQuery query)
    {
        var address = "https://catalog.roblox.com/v2/search/items/details?Category=" + query.Category
            + "&SortType=" + Sorts[query.Sort].ToString(CultureInfo.InvariantCulture)
            + "&Limit=" + PageSize.ToString(CultureInfo.InvariantCulture);
        if (query.Keyword.Length > 0)
        {
            address += "&Keyword=" + Uri.EscapeDataString(query.Keyword);
        }
        if (query.Cursor.Length > 0)
        {
            address += "&Cursor=" + Uri.EscapeDataString(query.Cursor);
        }
        return new Uri(address);
    }

    // Roblox cursors are opaque, but only ever made of these.
    [GeneratedRegex(@"^[A-Za-z0-9_=+/-]{1,512}\z", RegexOptions.CultureInvariant)]
    private static partial Regex CursorPattern();
}
