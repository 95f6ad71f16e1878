/*
 * Tests ThumbnailStore, which decodes a base64 picture through SetArgs, checks its size and
 * dimensions, re-encodes it, keeps it under public/thumbnails and returns URLs on the configured
 * base. Writes go ahead only when the isPro delegate answers true. One test takes that answer from
 * a signed-in SocialService backed by the StandIns billing endpoint, so paying there turns the
 * same store from refusing to accepting. List reads the kept entries back in a fresh store, and
 * Reset removes both the entry and its file.
 */
using System.Text.Json;
using Evnevan.Core.Activity;
using Evnevan.Core.Games;
using Evnevan.Core.Social;
using Evnevan.Core.Thumbnails;
using Evnevan.Stubs;
using SkiaSharp;

namespace Evnevan.Tests.Thumbnails;

public sealed class ThumbnailStoreTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("evnevan-thumbnails-").FullName;

    /// <summary>
    /// Creates the public folder up front; every store here is given it as its public root.
    /// </summary>
    public ThumbnailStoreTests() => Directory.CreateDirectory(Path.Combine(root, "public"));

    public void Dispose() => Directory.Delete(root, recursive: true);

    private ThumbnailStore Store(Func<CancellationToken, Task<bool>> isPro) =>
        new(root, Path.Combine(root, "public"), "https://evnevan-cache.example/", new SkiaThumbnailEncoder(), isPro);

    private static JsonElement Args(object value) => JsonSerializer.SerializeToElement(value);

    /// <summary>
    /// Fills a bitmap with one colour and encodes it at quality 90, returning base64 in the form
    /// the image argument takes.
    /// </summary>
    private static string Picture(int width, int height, SKEncodedImageFormat format)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.Teal);
        using var data = bitmap.Encode(format, 90);
        return Convert.ToBase64String(data.ToArray());
    }

    /// <summary>Pro as BillingModule.IsProAsync asks it: the signed-in social service, over the billing stand-in.</summary>
    private SocialService Social(StandIns standIns) => new(new SocialServiceOptions
    {
        DataRoot = root,
        PublicRoot = Path.Combine(root, "public"),
        ApiOrigin = standIns.Origin,
        ClientId = "1234567890",
        UserAgent = "Evnevan/0.0.0",
        OpenBrowser = uri => _ = Task.Run(async () =>
        {
            using var roblox = new HttpClient(standIns.Handler());
            using var consent = await roblox.GetAsync(new Uri(uri + "&as=1001"));
            using var back = new HttpClient();
            (await back.GetAsync(consent.Headers.Location)).Dispose();
        }),
        Sources = new SocialSources
        {
            Activity = () => new CurrentActivity(false, null),
            Playtime = _ => new PlaytimeStats([], 0),
            Workspace = _ => Task.FromResult(new WorkspaceFacts([], null)),
            WindowVisible = () => false,
        },
    });

    [Fact]
    public async Task RefusesAnUnpaidMemberThenSetsAndResetsOnceTheyArePro()
    {
        await using var standIns = await StandIns.StartAsync();
        using var social = Social(standIns);
        await social.DispatchAsync("social_sign_in", Args(new { }), default);
        // The store gets IsProAsync as its delegate, so Pro is asked at each call and the later
        // payment takes effect without rebuilding it.
        var store = Store(social.IsProAsync);
        var (kind, id, bytes) = ThumbnailStore.SetArgs(Args(new { kind = "game", id = "1000001", image = Picture(1200, 800, SKEncodedImageFormat.Png) }));

        // While unpaid, the set is refused with ProMessage.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => store.SetAsync(kind, id, bytes, default));
        Assert.Equal(ThumbnailStore.ProMessage, refused.Message);
        using var http = new HttpClient();
        (await http.PostAsync(standIns.Origin + "/stand-in/pro", new StringContent("""{"userId":"ana-7","plan":"yearly"}""",
            System.Text.Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();

        // After the payment the same store accepts the picture and returns the updated list.
        var url = (await store.SetAsync(kind, id, bytes, default)).Games["1000001"];
        Assert.StartsWith("https://evnevan-cache.example/thumbnails/game-1000001-", url);
        using var kept = SKBitmap.Decode(Path.Combine(root, "public", "thumbnails", url.Split('/')[^1]));
        // The 3:2 input of 1200 by 800 is kept at 960 by 540, a 16:9 frame.
        Assert.Equal((960, 540), (kept.Width, kept.Height));
        // A fresh store whose isPro says false still lists the kept entry, so reading needs no
        // Pro.
        Assert.Equal(url, Store(_ => Task.FromResult(false)).List().Games["1000001"]);

        var (resetKind, resetId) = ThumbnailStore.ResetArgs(Args(new { kind = "game", id = "1000001" }));
        Assert.Empty(store.Reset(resetKind, resetId).Games);
        // Reset deletes the kept file as well as the entry.
        Assert.Empty(Directory.GetFiles(Path.Combine(root, "public", "thumbnails")));
    }

    [Fact]
    public async Task TurnsAwayATooLargeOrUnreadablePicture()
    {
        var store = Store(_ => Task.FromResult(true));

        // A buffer one byte over MaxPictureBytes is refused with SizeMessage; its content, all
        // zeros, is never looked at.
        var large = await Assert.ThrowsAsync<InvalidDataException>(() => store.SetAsync("profile", "ana-7", new byte[ThumbnailStore.MaxPictureBytes + 1], default));
        Assert.Equal(ThumbnailStore.SizeMessage, large.Message);
        // A picture one pixel taller than MaxSide is reported with UnreadableMessage rather than
        // the size message.
        var tall = Convert.FromBase64String(Picture(10, ThumbnailStore.MaxSide + 1, SKEncodedImageFormat.Png));
        Assert.Equal(ThumbnailStore.UnreadableMessage, (await Assert.ThrowsAsync<InvalidDataException>(() => store.SetAsync("profile", "ana-7", tall, default))).Message);
        var profile = await store.SetAsync("profile", "ana-7", Convert.FromBase64String(Picture(300, 500, SKEncodedImageFormat.Jpeg)), default);
        // A JPEG profile picture comes back as a .png URL.
        Assert.EndsWith(".png", profile.Profiles["ana-7"]);
    }
}
