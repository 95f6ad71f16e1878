using System.Text.Json.Nodes;

namespace Evnevan.Core;

public sealed partial class CoreService
{
    /// <summary>The id of the machine's own Roblox Player, whichever version folder holds it now.</summary>
    public const string RobloxInstallationId = "roblox";
    /// <summary>The folder under the data root that holds the managed <c>Player-&lt;id&gt;</c> installations.</summary>
    public const string PlayerFolder = "Player";
    public const string PlayerExecutable = "RobloxPlayerBeta.exe";

    /// <summary>A Roblox Player Evnevan can set up and start: its id and the folder holding the executable.</summary>
    private sealed record Installation(string Id, string Name, string Folder, bool Managed)
    {
        public string Executable => Path.Combine(Folder, PlayerExecutable);
    }

    /// <summary>
    /// The Roblox Player Roblox installed (the newest version folder holding the executable, under
    /// the fixture root when one is given), then every managed Player under the data root.
    /// </summary>
    private List<Installation> FindInstallations()
    {
        var found = new List<Installation>();
        var newest = Players(Path.Combine(RobloxFolder(), "Versions"))
            .OrderByDescending(folder => File.GetLastWriteTimeUtc(Path.Combine(folder.FullName, PlayerExecutable)))
            .FirstOrDefault();
        if (newest is not null)
        {
            found.Add(new Installation(RobloxInstallationId, "Roblox Player", newest.FullName, false));
        }
        foreach (var folder in Players(Path.Combine(dataRoot, PlayerFolder))
            .Where(folder => folder.Name.StartsWith("Player-", StringComparison.Ordinal) && IsSafeName(folder.Name))
            .OrderBy(folder => folder.Name, StringComparer.Ordinal))
        {
            found.Add(new Installation(folder.Name, "Evnevan Player", folder.FullName, true));
        }
        return found;
    }

    /// <summary>Where Roblox keeps its versions and logs: the fixture root when one is given.</summary>
    private string RobloxFolder() => fixtureRoot ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Roblox");

    private static IEnumerable<DirectoryInfo> Players(string parent)
    {
        var folder = new DirectoryInfo(parent);
        if (!folder.Exists) return [];
        return folder.EnumerateDirectories()
            .Where(child => (child.Attributes & FileAttributes.ReparsePoint) == 0
                && File.Exists(Path.Combine(child.FullName, PlayerExecutable)));
    }

    private JsonArray Installations() => new(FindInstallations().Select(found => (JsonNode)new JsonObject
    {
        ["id"] = found.Id,
        ["name"] = found.Name,
        ["version"] = Path.GetFileName(found.Folder),
        ["managed"] = found.Managed,
    }).ToArray());

    /// <summary>The installation an id names, or a user message saying it is gone.</summary>
    private Installation InstallationOf(string? id) =>
        FindInstallations().FirstOrDefault(found => found.Id == id)
        ?? throw new InvalidOperationException("That Roblox installation is not installed. Refresh installation discovery or choose another.");
}
