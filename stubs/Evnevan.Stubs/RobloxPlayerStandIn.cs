// Stands in for Roblox's Player deployment: the version check (clientsettingscdn.roblox.com) and the
// setup CDN (setup.rbxcdn.com) with each build's package manifest and packages. The build is named in
// data/roblox-player.json; each .zip package is packed from the folder of its name in data/roblox-player/.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Evnevan.Stubs;

public static class RobloxPlayerStandIn
{
    public static void MapRobloxPlayer(this WebApplication app)
    {
        JsonNode Build() => JsonNode.Parse(File.ReadAllText(StandIns.DataFile("roblox-player.json")))!;

        app.MapGet("/v2/client-version/WindowsPlayer", () =>
        {
            var build = Build();
            return Results.Json(new JsonObject
            {
                ["version"] = (string?)build["version"],
                ["clientVersionUpload"] = (string?)build["clientVersionUpload"],
                ["bootstrapperVersion"] = (string?)build["bootstrapperVersion"],
            });
        }).RequireHost("clientsettingscdn.roblox.com");

        // GET /{build}-rbxPkgManifest.txt and /{build}-{package}: only the current build is served.
        app.MapGet("/{file}", (string file) =>
        {
            var build = Build();
            var prefix = (string)build["clientVersionUpload"]! + "-";
            if (!file.StartsWith(prefix, StringComparison.Ordinal)) return Results.NotFound();
            var names = build["packages"]!.AsArray().Select(name => (string)name!).ToList();
            var asked = file[prefix.Length..];
            if (asked == "rbxPkgManifest.txt")
            {
                var manifest = new StringBuilder("v0\r\n");
                foreach (var name in names)
                {
                    var (bytes, expanded) = Package(name);
                    manifest.Append(name).Append("\r\n").Append(Convert.ToHexStringLower(MD5.HashData(bytes))).Append("\r\n")
                        .Append(bytes.Length).Append("\r\n").Append(expanded).Append("\r\n");
                }
                return Results.Text(manifest.ToString());
            }
            return names.Contains(asked) ? Results.Bytes(Package(asked).Bytes, "application/octet-stream") : Results.NotFound();
        }).RequireHost("setup.rbxcdn.com");
    }

    /// <summary>A package's bytes and unpacked size: a zip of its folder (the same bytes each time), or the file itself.</summary>
    private static (byte[] Bytes, long Expanded) Package(string name)
    {
        var source = StandIns.DataFile(Path.Combine("roblox-player", Path.GetFileName(name)));
        if (!name.EndsWith(".zip", StringComparison.Ordinal))
        {
            var bytes = File.ReadAllBytes(source);
            return (bytes, bytes.Length);
        }
        var folder = Path.ChangeExtension(source, null);
        var packed = new MemoryStream();
        long expanded = 0;
        using (var zip = new ZipArchive(packed, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var path in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            {
                var content = File.ReadAllBytes(path);
                // Roblox's packages name their entries with backslashes.
                var entry = zip.CreateEntry(Path.GetRelativePath(folder, path).Replace('/', '\\'));
                entry.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using (var stream = entry.Open()) stream.Write(content);
                expanded += content.Length;
            }
        }
        return (packed.ToArray(), expanded);
    }
}
