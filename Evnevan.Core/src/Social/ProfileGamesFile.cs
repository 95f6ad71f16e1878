/*
 * Keeps each account's chosen game list in one JSON object file in the data directory, keyed by
 * account id. Read and Write both go through Load under a lock held by each instance. Write
 * rebuilds the whole document from what Load returns, so any file Load rejects is treated as empty
 * and is replaced on the next write.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evnevan.Core.Social;

/// <summary>The person's chosen games for each account, kept in a file in the
/// data directory.</summary>
public sealed class ProfileGamesFile
{
    public const string FileName = "profile-games.json";
    public const int MaxGames = 10;
    public const int MaxAccounts = 20;
    private const int MaxBytes = 64 * 1024;

    private readonly string path;
    private readonly object gate = new();

    /// <summary>Points at the data directory.</summary>
    public ProfileGamesFile(string dataRoot)
    {
        path = Path.Combine(Path.GetFullPath(dataRoot), FileName);
    }

    /// <summary>Whether a list is an acceptable choice: at most ten Roblox ids,
    /// each once.</summary>
    public static bool IsChoice(IReadOnlyList<string>? games) => games is not null
        && games.Count <= MaxGames
        && games.All(SocialJson.IsRobloxId)
        && games.Distinct(StringComparer.Ordinal).Count() == games.Count;

    /// <summary>What is chosen for the account, or nothing for one never chosen.</summary>
    public IReadOnlyList<string>? Read(string userId)
    {
        // An account with no entry yields the default pair, whose Value is null.
        lock (gate) return Load().FirstOrDefault(pair => pair.Key == userId).Value;
    }

    /// <summary>Remembers (or, given nothing, forgets) the choice for the
    /// account — at most twenty accounts, the most recent kept.</summary>
    public void Write(string userId, IReadOnlyList<string>? games)
    {
        if (!SocialJson.IsEvnevanId(userId)) throw new ArgumentException("That is not a Evnevan id.", nameof(userId));
        if (games is not null && !IsChoice(games)) throw new ArgumentException("Choose at most 10 games, each once.", nameof(games));
        lock (gate)
        {
            // Dropping the account's old entry and appending the new one last keeps the list in
            // recency order; for example, writing a 21st account makes TakeLast drop the first of
            // the twenty stored.
            var all = Load().Where(pair => pair.Key != userId).ToList();
            if (games is not null) all.Add(new KeyValuePair<string, IReadOnlyList<string>>(userId, new ReadOnlyCollection<string>(games.ToArray())));
            var document = new JsonObject();
            foreach (var (id, chosen) in all.TakeLast(MaxAccounts))
                document[id] = new JsonArray(chosen.Select(universe => JsonValue.Create(universe)).ToArray());
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A fresh temporary name per write means the real file is only replaced once the new
            // text is fully written, and the finally block removes the temporary file if the move
            // never happened.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, document.ToJsonString());
                File.Move(temporary, path, overwrite: true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }

    private List<KeyValuePair<string, IReadOnlyList<string>>> Load()
    {
        var accounts = new List<KeyValuePair<string, IReadOnlyList<string>>>();
        try
        {
            var info = new FileInfo(path);
            // A missing file, one over 64 KiB or a reparse point reads as no choices at all.
            if (!info.Exists || info.Length > MaxBytes || (info.Attributes & FileAttributes.ReparsePoint) != 0)
                return accounts;
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject document) return [];
            foreach (var (id, node) in document)
            {
                // One bad entry, a non-string game, an unacceptable list or a repeated id discards
                // the whole file rather than just that entry.
                if (!SocialJson.IsEvnevanId(id) || node is not JsonArray array) return [];
                var games = array.Select(item => item is JsonValue value && value.TryGetValue(out string? game) ? game : null).ToList();
                if (games.Any(game => game is null)) return [];
                var chosen = new ReadOnlyCollection<string>(games.Select(game => game!).ToList());
                if (!IsChoice(chosen) || accounts.Any(pair => pair.Key == id)) return [];
                accounts.Add(new(id, chosen));
            }
        }
        catch (Exception anomaly) when (anomaly is IOException or UnauthorizedAccessException or JsonException) { return []; }
        return accounts;
    }
}
