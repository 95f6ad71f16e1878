using System.Text;
using System.Text.Json;
using Evnevan.Core.Games;

namespace Evnevan.Core.Avatar;

/// <summary>
/// The avatar the window shows: the settings kept under the data root, and the 3D avatar of the
/// target (the active account, else the saved username), built from Roblox's avatar files.
/// </summary>
public sealed class AvatarService
{
    public const string SettingsFileName = "avatar-settings.json";
    public const string NoArgumentsMessage = "This desktop action does not accept arguments.";
    public const string SettingsMessage = "Send show (true or false) and a username or null.";

    /// <summary>The largest avatar file (manifest, mesh, materials or one texture) taken from the CDN.</summary>
    public const int MaxFileBytes = 8 * 1024 * 1024;

    private readonly CancellationToken lifetime;
    private readonly RobloxAvatarApi? api;
    private readonly Func<AvatarTarget?> target;
    private readonly Action<AvatarSettings> changed;
    private readonly string path;
    private readonly object gate = new();
    private AvatarTarget? current;
    private AvatarSettings? settings;

    public AvatarService(CancellationToken lifetime, RobloxAvatarApi? api, AvatarImageService images,
        AvatarTarget? initial, Func<AvatarTarget?> target, Action<AvatarSettings> changed)
    {
        this.lifetime = lifetime;
        this.api = api;
        this.target = target;
        this.changed = changed;
        path = Path.Combine(images.DataRoot, SettingsFileName);
        current = initial;
    }

    /// <summary>Turns away any argument at all.</summary>
    public static void NoArguments(JsonElement args)
    {
        if (args.ValueKind != JsonValueKind.Object || args.EnumerateObject().Any())
        {
            throw new ArgumentException(NoArgumentsMessage);
        }
    }

    /// <summary>The settings a request sends: show, and a username or null, nothing else.</summary>
    /// <exception cref="ArgumentException">Any other shape, or a username Roblox would not take.</exception>
    public static AvatarSettings SettingsFrom(JsonElement args)
    {
        if (args.ValueKind != JsonValueKind.Object
            || args.EnumerateObject().Any(property => property.Name is not ("show" or "username"))
            || !args.TryGetProperty("show", out var show) || show.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw new ArgumentException(SettingsMessage);
        }

        string? username = null;
        if (args.TryGetProperty("username", out var name) && name.ValueKind != JsonValueKind.Null)
        {
            username = name.ValueKind == JsonValueKind.String
                ? AvatarRules.CleanUsername(name.GetString()!)
                : throw new ArgumentException(SettingsMessage);
        }

        return new AvatarSettings(show.GetBoolean(), username);
    }

    /// <summary>The saved settings, or the default ones.</summary>
    public AvatarSettings Settings()
    {
        lock (gate)
        {
            return settings ??= Load();
        }
    }

    /// <summary>Keeps the settings and tells the window.</summary>
    public AvatarSettings SetSettings(AvatarSettings value)
    {
        ArgumentNullException.ThrowIfNull(value);
        lock (gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(new { show = value.Show, username = value.Username }));
            File.Move(temporary, path, overwrite: true);
            settings = value;
        }

        changed(value);
        return value;
    }

    /// <summary>
    /// The target's 3D avatar; null when there is no target, no such user, or Roblox has no
    /// finished 3D avatar for it, so the caller shows the picture instead.
    /// </summary>
    /// <exception cref="RobloxApiException">Roblox or the service failed or refused.</exception>
    public async Task<object?> GetAsync(CancellationToken cancellation)
    {
        if (api is null)
        {
            return null;
        }

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime);
        var token = linked.Token;
        AvatarTarget? user;
        lock (gate)
        {
            user = current;
        }

        if (user?.UserId is null)
        {
            user = Settings().Username is { } name ? await api.UserAsync(name, token) : null;
        }

        if (user is null)
        {
            return null;
        }

        var state = await api.Avatar3dAsync(user.UserId, token);
        if (state.State != "Completed" || state.ImageUrl is null)
        {
            return null;
        }

        using var manifest = Parse(await api.DownloadAsync(state.ImageUrl, MaxFileBytes, token));
        var root = manifest.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("obj", out var obj) || !root.TryGetProperty("mtl", out var mtl)
            || !root.TryGetProperty("textures", out var textures) || textures.ValueKind != JsonValueKind.Array
            || !root.TryGetProperty("aabb", out var box))
        {
            throw Unreadable();
        }

        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var texture in textures.EnumerateArray())
        {
            string hash = Hash(texture);
            byte[] png = await api.DownloadAsync(Cdn(hash), MaxFileBytes, token);
            files[hash] = ImageCache.Detect(png) == ImageFormat.Png
                ? "data:image/png;base64," + Convert.ToBase64String(png)
                : throw Unreadable();
        }

        return new AvatarModel(
            user.UserId, user.Username, user.DisplayName,
            Encoding.UTF8.GetString(await api.DownloadAsync(Cdn(Hash(obj)), MaxFileBytes, token)),
            Encoding.UTF8.GetString(await api.DownloadAsync(Cdn(Hash(mtl)), MaxFileBytes, token)),
            files,
            new AvatarBounds(Corner(box, "min"), Corner(box, "max")));
    }

    /// <summary>The active account changed: the next avatar is the new one's, and the window is told.</summary>
    public void TargetChanged()
    {
        lock (gate)
        {
            current = target();
        }

        changed(Settings());
    }

    private AvatarSettings Load()
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
            return SettingsFrom(doc.RootElement);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return AvatarSettings.Default;
        }
    }

    private static string Hash(JsonElement element) =>
        element.ValueKind == JsonValueKind.String && RobloxCdn.IsHash(element.GetString()!) ? element.GetString()! : throw Unreadable();

    private static Uri Cdn(string hash) => RobloxCdn.TryUri(hash, out var uri) ? uri : throw Unreadable();

    private static double[] Corner(JsonElement box, string name) =>
        box.ValueKind == JsonValueKind.Object && box.TryGetProperty(name, out var corner) && corner.ValueKind == JsonValueKind.Object
        && corner.TryGetProperty("x", out var x) && x.ValueKind == JsonValueKind.Number
        && corner.TryGetProperty("y", out var y) && y.ValueKind == JsonValueKind.Number
        && corner.TryGetProperty("z", out var z) && z.ValueKind == JsonValueKind.Number
            ? [x.GetDouble(), y.GetDouble(), z.GetDouble()]
            : throw Unreadable();

    private static JsonDocument Parse(byte[] body)
    {
        try
        {
            return JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 16 });
        }
        catch (JsonException)
        {
            throw Unreadable();
        }
    }

    private static RobloxApiException Unreadable() => new(RobloxPublicApi.UnreadableMessage);
}
