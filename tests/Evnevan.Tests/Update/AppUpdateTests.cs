/*
 * Runs AppUpdateService against release feeds served by the StandIns host and signed with an RSA
 * key the test creates. ReleaseTrust maps key ids to keys, and Service wires one HttpClient into
 * both the feed check and ArtifactDownload with the trust's verifier. BeginCheck and BeginDownload
 * start background operations; Settle waits for the current one and then reads Current. The feed
 * name picks which file the host returns, covering a good feed, a wrong key, an unknown key id,
 * another host, a rollback and a size mismatch.
 */
using System.Security.Cryptography;
using Evnevan.Stubs;
using Evnevan.Update;

namespace Evnevan.Tests.Update;

/// <summary>
/// The update service as AppUpdateBridge builds it (the downloader with the trust's verifier), on a
/// temporary data root, against the release feed stand-in. The trust is the test's own: a
/// feed-only build whose key the test makes, its feed on an https host the handler sends to the
/// stand-in.
/// </summary>
public sealed class AppUpdateTests : IAsyncLifetime
{
    /// <summary>
    /// One key per test instance; InitializeAsync registers it with the server as release-1.
    /// </summary>
    private readonly RSA key = NewKey();
    private readonly string root = Directory.CreateTempSubdirectory("evnevan-update-").FullName;
    /// <summary>
    /// Set in InitializeAsync, which xUnit runs before each test.
    /// </summary>
    private StandIns standIns = null!;

    // Made here rather than on first use, so no key is generated inside the service's 5 s check.
    private static RSA NewKey()
    {
        var key = RSA.Create(2048);
        // Exporting the public part makes the key material exist now rather than at its first
        // signing or verifying.
        key.ExportParameters(false);
        return key;
    }

    public async Task InitializeAsync()
    {
        standIns = await StandIns.StartAsync();
        standIns.SignReleasesWith("release-1", key);
    }

    public async Task DisposeAsync()
    {
        await standIns.DisposeAsync();
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Defaults to the stable feed, with release-1 mapped to the test's key; FeedOnly is set on
    /// every trust here.
    /// </summary>
    private ReleaseTrust Trust(string feed = "stable", string keyId = "release-1", RSA? feedKey = null) => new(
        new Uri($"https://updates.evnevan.example/releases/{feed}.json"),
        new Uri("https://evnevan.example/download"),
        new Dictionary<string, RSA> { [keyId] = feedKey ?? key }, [], FeedOnly: true);

    private AppUpdateService Service(ReleaseTrust trust, UpdateInstallResult? installResult = null)
    {
        // The StandIns handler sends requests for the https feed host to the local server.
        var http = new HttpClient(standIns.Handler());
        // The running version is 2.0.0, so the 2.1.0 in the stable feed counts as newer.
        return new AppUpdateService(trust.FeedUrl, new Version(2, 0, 0), true, http, trust.FeedKeys,
            new ArtifactDownload(http, UpdateRuntimeTrust.DownloadVerifier(trust), new DriveFreeSpaceProbe()),
            dataRoot: root, initialInstallResult: installResult, replayInstallResultToSink: true);
    }

    /// <summary>
    /// The status argument is ignored; taking it lets callers write Begin* inside the call, so the
    /// operation starts before the wait.
    /// </summary>
    private static async Task<AppUpdateStatus> Settle(AppUpdateService service, AppUpdateStatus _)
    {
        await service.CurrentOperationCompletion;
        return service.Current;
    }

    [Fact]
    public async Task A_newer_release_is_found_downloaded_and_checked()
    {
        var service = Service(Trust());

        var checkedStatus = await Settle(service, service.BeginCheck(true));
        Assert.Equal(AppUpdatePhase.Available, checkedStatus.Phase);
        Assert.Equal("2.1.0", checkedStatus.AvailableVersion);
        Assert.Equal(["Faster game list.", "Fixes the tray menu."], checkedStatus.Notes);

        var ready = await Settle(service, service.BeginDownload());
        Assert.Equal(AppUpdatePhase.Ready, ready.Phase);
        // The downloaded artifact must match the server's file byte for byte, and ReceivedBytes
        // must equal its length.
        var expected = await File.ReadAllBytesAsync(StandIns.DataFile("releases/Evnevan-2.1.0.msi"));
        Assert.Equal(expected, await File.ReadAllBytesAsync(service.ReadyArtifactPath!));
        Assert.Equal(expected.Length, ready.ReceivedBytes);
    }

    [Fact]
    public void The_install_result_is_read_once_and_shown()
    {
        UpdateResultStore.Write(root, new UpdateInstallResult(UpdateInstallResultKind.RestartRequired, "2.1.0"));

        var result = UpdateResultStore.TryConsume(root);

        // TryConsume hands the result back once; the second read finds nothing.
        Assert.Null(UpdateResultStore.TryConsume(root));
        // The consumed result, passed as initialInstallResult, shows in Current.LastInstallResult.
        Assert.Equal(new UpdateInstallResult(UpdateInstallResultKind.RestartRequired, "2.1.0"),
            Service(Trust(), result).Current.LastInstallResult);
    }

    public static TheoryData<string, string, bool> RefusedFeeds => new()
    {
        { "stable", "release-1", true },       // signed with another key
        { "stable", "release-2", false },      // a key id the build does not know
        { "other-host", "release-1", false },  // the package on another host
    };

    [Theory]
    [MemberData(nameof(RefusedFeeds))]
    public async Task A_feed_that_does_not_verify_is_refused(string feed, string keyId, bool otherKey)
    {
        // A second key, disposed when the test ends, signs nothing the server knows about; the
        // first row trusts it under release-1.
        using var other = NewKey();
        var service = Service(Trust(feed, keyId, otherKey ? other : null));

        var status = await Settle(service, service.BeginCheck(true));

        Assert.Equal(AppUpdatePhase.Failed, status.Phase);
        Assert.Equal(LastCheckResult.Error, status.LastCheckResult);
        Assert.Null(status.AvailableVersion);
    }

    [Fact]
    public async Task An_older_signed_feed_after_a_newer_one_is_refused()
    {
        var first = Service(Trust());
        await Settle(first, first.BeginCheck(true));

        // The second service shares the data root, which is how it knows a newer feed was already
        // seen and refuses the older rollback feed.
        var replayed = Service(Trust("rollback"));
        var status = await Settle(replayed, replayed.BeginCheck(true));

        Assert.Equal(AppUpdatePhase.Failed, status.Phase);
        Assert.Equal(LastCheckResult.Error, status.LastCheckResult);
    }

    [Fact]
    public async Task A_package_of_another_size_than_the_feed_says_is_refused()
    {
        var service = Service(Trust("short"));
        await Settle(service, service.BeginCheck(true));

        var status = await Settle(service, service.BeginDownload());

        Assert.Equal(AppUpdatePhase.Failed, status.Phase);
        // After the size check fails, the operation's folder under Updates holds no files.
        Assert.Empty(Directory.GetFiles(Path.Combine(root, "Updates", status.OperationId!)));
    }
}
