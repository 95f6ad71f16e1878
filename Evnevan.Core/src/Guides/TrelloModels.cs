using System.Collections.Generic;
using System.Linq;

namespace Evnevan.Core.Guides;

/// <summary>A Trello checklist item (checkItem).</summary>
public sealed record TrelloChecklistItem(string Id, string Name, string State);

/// <summary>A Trello checklist with its items.</summary>
public sealed record TrelloChecklist(
    string Id,
    string Name,
    IReadOnlyList<TrelloChecklistItem> Items);

/// <summary>A Trello label (colour chip).</summary>
public sealed record TrelloLabel(string Name, string Color);

/// <summary>A Trello card with full details (desc, due, cover, checklists, labels).</summary>
public sealed record TrelloCard(
    string Id,
    string Name,
    string Desc,
    string ListId,
    IReadOnlyList<TrelloLabel> Labels,
    string Url,
    IReadOnlyList<TrelloChecklist> Checklists,
    string Due,
    string CoverUrl);

/// <summary>A Trello list on a guide board.</summary>
public sealed record GuideList(string Id, string Name);

/// <summary>A board from Trello with its lists and cards.</summary>
public sealed record GuideBoard(
    string BoardId,
    string ShortLink,
    string Name,
    string Url,
    IReadOnlyList<GuideList> Lists,
    IReadOnlyList<TrelloCard> Cards,
    string FetchedAt);

/// <summary>A single checklist item rendered for the guide reader.</summary>
public sealed record ChecklistItem(string Id, string Text, bool Done);
