// Stands in for Evnevan's release server: the signed update feed (the build's Evnevan.Update.FeedUrl)
// and the release packages it names, computed from data/releases.json and data/releases/.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evnevan.Stubs;

/// <summary>
/// <c>GET /releases/{feed}.json</c> answers the feed named in releases.json as a signed envelope
/// <c>{payload, keyId, signature}</c> (RSA-PSS, SHA-256, with the key a test hands over through
/// <see cref="StandIns.SignReleasesWith"/>), its artifacts' sizes and hashes taken from the files
/// and their URLs on the host the feed was asked for. <c>GET /downloads/releases/{version}/{file}</c>
/// serves a file. A feed entry may name another <c>host</c> or a <c>sizeOffset</c> to announce.
/// </summary>
internal sealed class ReleaseFeed
{
    private string? keyId;
    private RSA? key;

    public void SignWith(string id, RSA signingKey) => (keyId, key) = (id, signingKey);

    public static ReleaseFeed Map(WebApplication app)
    {
        var feed = new ReleaseFeed();
        app.MapGet("/releases/{name}.json", (string name, HttpRequest request) => feed.Answer(name, request.Host.Value!));
        app.MapGet("/downloads/releases/{version}/{file}", (string version, string file) =>
        {
            var path = StandIns.DataFile(Path.Combine("releases", Path.GetFileName(file)));
            return file.Contains(version, StringComparison.Ordinal) && File.Exists(path)
                ? Results.File(path, "application/octet-stream")
                : Results.NotFound();
        });
        return feed;
    }

    private IResult Answer(string name, string host)
    {
        var releases = JsonNode.Parse(File.ReadAllText(StandIns.DataFile("releases.json")))!;
        if (releases[name] is not JsonObject release || key is null) return Results.NotFound();
        var version = (string)release["version"]!;
        var origin = "https://" + ((string?)release["host"] ?? host);
        JsonObject Artifact(string file)
        {
            var bytes = File.ReadAllBytes(StandIns.DataFile(Path.Combine("releases", file)));
            return new JsonObject
            {
                ["url"] = $"{origin}/downloads/releases/{version}/{file}",
                ["size"] = bytes.Length + ((int?)release["sizeOffset"] ?? 0),
                ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(bytes)),
            };
        }
        var payload = JsonSerializer.SerializeToUtf8Bytes(new JsonObject
        {
            ["schemaVersion"] = 1,
            ["channel"] = "stable",
            ["version"] = version,
            ["publishedAt"] = (string)release["publishedAt"]!,
            ["notes"] = release["notes"]!.DeepClone(),
            ["msi"] = Artifact((string)release["msi"]!),
            ["zip"] = Artifact((string)release["zip"]!),
        });
        return Results.Json(new
        {
            payload = Convert.ToBase64String(payload),
            keyId,
            signature = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)),
        });
    }
}
