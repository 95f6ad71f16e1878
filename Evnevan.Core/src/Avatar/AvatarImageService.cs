using Evnevan.Core.Games;

namespace Evnevan.Core.Avatar;

/// <summary>
/// The 2D avatar pictures, kept under the data root so the window has one offline. A cached
/// picture answers at once and is looked at again in the background; <see cref="Changed"/> says
/// when it was replaced. Without a client it answers from the cache alone.
/// </summary>
public sealed class AvatarImageService
{
    public const string FolderName = "avatars";
    public const int Side = 420;
    public const int MaxPictureBytes = 1024 * 1024;

    private readonly RobloxAvatarApi? api;
    private readonly CancellationToken lifetime;
    private readonly string folder;

    public AvatarImageService(string dataRoot, RobloxAvatarApi api, CancellationToken lifetime)
        : this(api, dataRoot, lifetime)
    {
    }

    private AvatarImageService(RobloxAvatarApi? api, string dataRoot, CancellationToken lifetime)
    {
        DataRoot = Path.GetFullPath(dataRoot);
        folder = Path.Combine(DataRoot, FolderName);
        this.api = api;
        this.lifetime = lifetime;
    }

    /// <summary>Answers from the cached pictures alone; nothing leaves the machine.</summary>
    public static AvatarImageService CacheOnly(string dataRoot, CancellationToken lifetime) => new(null, dataRoot, lifetime);

    /// <summary>Raised when a cached picture was replaced by a newer one.</summary>
    public event Action? Changed;

    /// <summary>The data root the pictures (and the avatar settings) are kept under.</summary>
    public string DataRoot { get; }

    /// <summary>
    /// The target's picture: the cached one (refreshed in the background), else Roblox's now.
    /// Null when there is none, or nobody has the username.
    /// </summary>
    public async Task<AvatarImage?> GetAsync(AvatarTarget target, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(target);
        var cached = Read(target);
        if (api is null)
        {
            return cached;
        }

        if (cached is not null)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    if (await FetchAsync(target, lifetime) is { } fresh && fresh.Image != cached.Image)
                    {
                        Changed?.Invoke();
                    }
                }
                catch (Exception error) when (error is RobloxApiException or IOException or UnauthorizedAccessException or OperationCanceledException)
                {
                }
            }, lifetime);
            return cached;
        }

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime);
        return await FetchAsync(target, linked.Token);
    }

    private async Task<AvatarImage?> FetchAsync(AvatarTarget target, CancellationToken cancellation)
    {
        var user = target.UserId is null
            ? target.Username is { } name && AvatarRules.IsUsername(name) ? await api!.UserAsync(name, cancellation) : null
            : target;
        if (user is null)
        {
            return null;
        }

        var states = await api!.PicturesAsync(UserPicture.Avatar, [user.UserId], cancellation);
        if (!states.TryGetValue(user.UserId, out var state) || state.State != "Completed" || state.ImageUrl is null)
        {
            return null;
        }

        byte[] png = await api.DownloadPictureAsync(state.ImageUrl, MaxPictureBytes, cancellation);
        if (ImageCache.Detect(png) != ImageFormat.Png)
        {
            throw new RobloxApiException(RobloxPublicApi.UnreadableMessage);
        }

        Directory.CreateDirectory(folder);
        foreach (string file in Files(user))
        {
            string temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temporary, png);
            File.Move(temporary, file, overwrite: true);
        }

        return AvatarImage.Of(user.UserId, user.Username, user.DisplayName, png, Side, Side);
    }

    private AvatarImage? Read(AvatarTarget target)
    {
        foreach (string file in Files(target))
        {
            try
            {
                byte[] png = File.ReadAllBytes(file);
                if (ImageCache.Detect(png) == ImageFormat.Png)
                {
                    return AvatarImage.Of(target.UserId, target.Username, target.DisplayName, png, Side, Side);
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
            }
        }

        return null;
    }

    /// <summary>One file by id and one by username, so a signed-out window finds the picture by name.</summary>
    private IEnumerable<string> Files(AvatarTarget target)
    {
        if (target.UserId is { } id && AvatarRules.IsUserId(id))
        {
            yield return Path.Combine(folder, id + ".png");
        }

        if (target.Username is { } name && AvatarRules.IsUsername(name))
        {
            yield return Path.Combine(folder, "name-" + AvatarRules.Key(name) + ".png");
        }
    }
}
