using Evnevan.Core.Activity;
using Evnevan.Core.Discord;
using Evnevan.Stubs;

namespace Evnevan.Tests.Discord;

public class DiscordServiceTests
{
    /// <summary>
    /// The third value is the universe that LookUp knows; the start time is the one the timestamps
    /// assertion converts to Unix seconds.
    /// </summary>
    private static readonly Session Live = new("s1", "1818", "994732206", "2026-12-14T08:00:00.000Z", null!, 0);

    private static Task<PresenceGame?> LookUp(string? universeId, string? placeId, CancellationToken cancellation)
        => Task.FromResult<PresenceGame?>(universeId == "994732206"
            ? new PresenceGame(universeId, "920587237", "Adopt Me!", "Uplift Games", "https://tr.rbxcdn.com/icon/512/512/Image/Png")
            : null);

    /// <summary>
    /// Twelve hex characters from a fresh GUID keep every test's prefix distinct.
    /// </summary>
    private static string Prefix() => "evnevan-test-" + Guid.NewGuid().ToString("N")[..12] + "-";

    [Fact]
    public async Task ShowsTheLiveSessionsGameAndClearsItWhenTheSessionEnds()
    {
        var prefix = Prefix();
        await using var discord = DiscordStandIn.Start(prefix + "0");
        using DiscordService service = new("123456789012345678", prefix, LookUp);

        service.Show(new CurrentActivity(true, Live));
        // WaitAsync caps the read at 10 seconds, so an activity that never arrives fails the test
        // instead of hanging it.
        var activity = await discord.Activities.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(("Adopt Me!", "by Uplift Games"), ((string?)activity!["details"], (string?)activity["state"]));
        Assert.Equal("https://www.roblox.com/games/920587237", (string?)activity["buttons"]![0]!["url"]);
        Assert.Equal(DateTimeOffset.Parse("2026-12-14T08:00:00Z").ToUnixTimeSeconds(), (long?)activity["timestamps"]!["start"]);

        // Ending the session makes the service send a null activity, which is what clears it in
        // Discord.
        service.Show(new CurrentActivity(true, Live with { EndedAt = "2026-12-14T08:30:00.000Z" }));
        Assert.Null(await discord.Activities.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
        // The first answer was read before the second activity was sent.
        Assert.Equal(new DiscordStatus(true, true, null), service.Status());
    }

    [Fact]
    public async Task SaysSoWhenDiscordIsNotRunning()
    {
        // A null prefix gives both flags false and no error even before anything is shown.
        Assert.Equal(new DiscordStatus(false, false, null), new DiscordService("123456789012345678", null, LookUp).Status());
        using DiscordService service = new("123456789012345678", Prefix(), LookUp);

        service.Show(new CurrentActivity(true, Live));
        var waited = Task.Delay(TimeSpan.FromSeconds(10));
        while (service.Status().Error is null && !waited.IsCompleted)
        {
            await Task.Delay(50);
        }

        Assert.Equal(new DiscordStatus(true, false, "Discord is not running."), service.Status());
    }
}
