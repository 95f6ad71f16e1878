/*
 * Checks SponsorService over a SponsorApi pointed at the StandIns server. GetAsync fetches the
 * sponsor, keeps its image under the data root's sponsor folder and returns a view whose image URL
 * sits on the public base; Open hands the sponsor's link to the callback only for the shown id. A
 * null API gives no sponsor and no open, and SponsorRules decides which link addresses are
 * accepted.
 */
using Evnevan.Core.Sponsors;
using Evnevan.Stubs;

namespace Evnevan.Tests.Sponsors;

public sealed class SponsorServiceTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("evnevan-sponsor-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public async Task ShowsTheSponsorAndOpensOnlyItsOwnLink()
    {
        await using var standIns = await StandIns.StartAsync();
        // Records each Uri the service passes on, so the test can check exactly one link went out.
        var opened = new List<Uri>();
        // As SponsorModule builds it.
        using var service = new SponsorService(
            new SponsorApi(standIns.Origin, SponsorApi.CreateHandler(), "Evnevan/0.0.0", default),
            root, "https://evnevan-cache.example/", opened.Add, null, null);

        var view = await service.GetAsync(default);

        Assert.Equal(("spring-jam", "Join the jam"), (view!.Id, view.CtaLabel));
        Assert.StartsWith("https://evnevan-cache.example/sponsor/sponsor-spring-jam-", view.ImageUrl);
        Assert.True(File.Exists(Path.Combine(root, "sponsor", view.ImageUrl.Split('/')[^1])));
        // An id other than the shown sponsor's is refused before the callback is reached.
        Assert.False(service.Open("autumn-jam"));
        Assert.True(service.Open("spring-jam"));
        Assert.Equal([new Uri("https://jam.example.org/spring")], opened);
    }

    [Fact]
    public async Task WithoutTheServiceThereIsNoSponsor()
    {
        // The callback throws, so any attempt to open a link would fail the test.
        using var service = new SponsorService(null, root, "https://evnevan-cache.example/", _ => throw new InvalidOperationException());

        Assert.Null(await service.GetAsync(default));
        Assert.False(service.Open("spring-jam"));
    }

    /// <summary>
    /// Each refused address is one System.Uri rewrites while parsing (lowercased host, dropped
    /// default port, removed dot segments), while the accepted one parses unchanged.
    /// </summary>
    [Theory]
    [InlineData("https://jam.example.org/spring", true)]
    [InlineData("https://JAM.example.org/spring", false)]
    [InlineData("https://jam.example.org:443/spring", false)]
    [InlineData("https://jam.example.org/a/../spring", false)]
    public void OpensOnlyAnAddressAsWritten(string address, bool opens) =>
        Assert.Equal(opens, SponsorRules.IsAsWritten(new Uri(address)));
}
