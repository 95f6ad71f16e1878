/*
 * Runs one update operation at a time through a single status record, from checking to
 * downloading, verifying, Ready and installing, and sends each new status to subscribers while
 * holding one lock. A check fetches a signed release, commits its version through a high-water
 * store lease, and offers the release when it is newer than the normalized installed version.
 * Downloads go to a folder for each operation under the data root. Every async step compares the
 * operation id and phase before it writes, so results from a cancelled or replaced operation are
 * dropped. Once the status is Ready, a caller claims the artifact with the matching operation id
 * and then passes that same claim to MarkInstalling or FailInstall.
 */
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace Evnevan.Update;

public sealed class AppUpdateService
{
    private readonly Uri? feedUri;
    private readonly Version installed;
    private readonly bool installedMode;
    private readonly bool autoDownload;
    private readonly HttpClient client;
    private readonly IReadOnlyDictionary<string, RSA> keys;
    private readonly IArtifactDownloader downloader;
    private readonly string dataRoot;
    private readonly IUpdateHighWaterStore highWaterStore;
    private readonly object gate = new();
    private readonly List<Action<AppUpdateStatus>> subscribers = [];
    /// <summary>
    /// Progress updates within the same phase reach subscribers at most once per this interval,
    /// while a phase change is always sent.
    /// </summary>
    private const long ProgressNoticeMilliseconds = 250;
    private long lastNotice;
    private AppUpdateStatus status;
    private CancellationTokenSource? active;
    private VerifiedRelease? offer;
    private VerifiedRelease? latest;
    /// <summary>
    /// Set by BeginInstall in portable mode so that the next successful check starts a download.
    /// Failures and Cancel clear it.
    /// </summary>
    private bool installRequested;
    private Task currentOperationCompletion = Task.CompletedTask;
    private ReadyUpdateClaim? readyClaim;
    private string? readyArtifactPath;
    public const string PortableIsNewer = "This copy is newer than the Evnevan you can install now. Try again after the next release.";

    public AppUpdateService(Uri? feedUri, Version installed, bool installedMode, HttpClient client, IReadOnlyDictionary<string, RSA> keys, IArtifactDownloader downloader, string dataRoot, UpdateInstallResult? initialInstallResult, bool replayInstallResultToSink = false, IUpdateHighWaterStore? highWaterStore = null, bool autoDownload = false)
    {
        this.feedUri = feedUri;
        this.installed = Normalize(installed);
        this.installedMode = installedMode;
        // Automatic download only applies in installed mode.
        this.autoDownload = autoDownload && installedMode;
        this.client = client;
        this.keys = keys;
        this.downloader = downloader;
        this.dataRoot = dataRoot;
        this.highWaterStore = highWaterStore ?? new FileUpdateHighWaterStore();
        // Starts as Unsupported when there is no feed, otherwise as Unchecked. The initial install
        // result is put into the status only when replay is requested.
        status = new(null, feedUri is null ? AppUpdatePhase.Unsupported : AppUpdatePhase.Unchecked, this.installed.ToString(3), null, null, [], 0, 0, !installedMode, null, LastCheckResult.Never, null, null, replayInstallResultToSink ? initialInstallResult : null);
    }

    public AppUpdateStatus Current { get { lock (gate) return status; } }

    public System.IDisposable Subscribe(Action<AppUpdateStatus> onChange)
    {
        lock (gate)
        {
            subscribers.Add(onChange);
            // The new subscriber gets the current status at once, under the lock, so no change can
            // slip in between adding it and notifying it.
            Notify(onChange, status);
        }
        return new Subscription(this, onChange);
    }

    public Task CurrentOperationCompletion { get { lock (gate) return currentOperationCompletion; } }
    public string? ReadyArtifactPath { get { lock (gate) return readyArtifactPath; } }

    public ReadyUpdateClaim? TryClaimReady(string authorizedOperationId)
    {
        lock (gate)
        {
            // Only one claim can exist at a time, and only for the Ready operation the caller
            // names. While a claim is held, BeginCheck, BeginInstall and FailInstall without a
            // claim do nothing.
            if (readyClaim is not null || status.Phase != AppUpdatePhase.Ready || status.OperationId != authorizedOperationId || offer is null || readyArtifactPath is null)
                return null;
            return readyClaim = new ReadyUpdateClaim(authorizedOperationId, readyArtifactPath, offer.Msi.Size, offer.Msi.Sha256, offer.Version, offer.Feed);
        }
    }
    /// <summary>
    /// Only the claim currently held can release itself, so a stale claim is ignored.
    /// </summary>
    public void ReleaseReadyClaim(ReadyUpdateClaim claim) { lock (gate) if (ReferenceEquals(readyClaim, claim)) readyClaim = null; }

    /// <summary>
    /// The zip URL is exposed only in portable mode while an update is Available.
    /// </summary>
    public Uri? AvailablePortableZipUrl { get { lock (gate) return !installedMode && status.Phase == AppUpdatePhase.Available ? offer?.Zip.Url : null; } }

    public AppUpdateStatus BeginCheck() => BeginCheck(false);

    public AppUpdateStatus BeginCheck(bool manual)
    {
        lock (gate) return BeginCheckLocked(manual);
    }

    private AppUpdateStatus BeginCheckLocked(bool manual)
    {
        // While the service is busy or a claim is held, the current status is returned unchanged
        // and no check starts.
        if (feedUri is null || readyClaim is not null || status.Phase is AppUpdatePhase.Checking or AppUpdatePhase.Downloading or AppUpdatePhase.Verifying or AppUpdatePhase.Ready or AppUpdatePhase.Installing) return status;
        offer = null;
        latest = null;
        readyArtifactPath = null;
        active?.Dispose();
        // A check gets a five-second timeout, but downloads get no timeout.
        active = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var id = Guid.NewGuid().ToString("N");
        Set(status with { OperationId = id, Phase = AppUpdatePhase.Checking, AvailableVersion = null, Notes = [], ReceivedBytes = 0, TotalBytes = 0, Error = null, LastCheckWasManual = manual });
        var token = active.Token;
        currentOperationCompletion = Task.Run(() => CheckAsync(id, manual, token));
        return status;
    }

    private async Task CheckAsync(string id, bool manual, CancellationToken token)
    {
        Task? installDownload = null;
        try
        {
            var release = await UpdateCheck.FetchAsync(feedUri!, client, keys, token).ConfigureAwait(false);
            // The lease is acquired before the gate is taken, so awaiting the store never happens
            // while the lock is held.
            using (var lease = await highWaterStore.AcquireAsync(dataRoot, token).ConfigureAwait(false))
            {
                lock (gate)
                {
                    if (status.OperationId != id || status.Phase != AppUpdatePhase.Checking) return;
                    // A timeout leaves the phase as Checking, so this throw sends it to the catch
                    // block before the version is committed.
                    token.ThrowIfCancellationRequested();
                    lease.Commit(release.Version);
                    var newer = release.Version > installed;
                    offer = newer ? release : null;
                    latest = release;
                    Set(status with { Phase = newer ? AppUpdatePhase.Available : AppUpdatePhase.Unchecked, LatestVerifiedVersion = release.Version.ToString(3), AvailableVersion = newer ? release.Version.ToString(3) : null, Notes = newer ? release.Notes : [], LastCheckAt = DateTimeOffset.UtcNow, LastCheckResult = newer ? LastCheckResult.UpdateAvailable : LastCheckResult.UpToDate, Error = null });
                    // Installed mode downloads only with autoDownload and a newer release.
                    // Portable mode downloads whenever install was requested, and
                    // StartInstallDownloadLocked then rejects an older release.
                    if (installedMode ? autoDownload && newer : installRequested)
                        installDownload = StartInstallDownloadLocked(release);
                }
            }
        }
        catch (Exception ex)
        {
            lock (gate)
            {
                if (status.OperationId != id || status.Phase != AppUpdatePhase.Checking) return;
                offer = null;
                latest = null;
                // A failed background check falls back quietly to Unchecked. Only a manual or
                // install-driven check shows Failed with a message.
                var requested = manual || installRequested;
                installRequested = false;
                Set(status with { Phase = requested ? AppUpdatePhase.Failed : AppUpdatePhase.Unchecked, AvailableVersion = null, Notes = [], LastCheckAt = DateTimeOffset.UtcNow, LastCheckResult = LastCheckResult.Error, Error = requested ? Describe(ex) : null });
            }
        }
        // Awaited outside the lock so the check's task also covers the download it started.
        if (installDownload is not null) await installDownload.ConfigureAwait(false);
    }

    public AppUpdateStatus BeginDownload()
    {
        lock (gate)
        {
            if (!installedMode) throw new InvalidOperationException("Portable releases must be downloaded for manual replacement.");
            if (status.Phase != AppUpdatePhase.Available || offer is null) return status;
            StartDownloadLocked(offer);
            return status;
        }
    }

    public AppUpdateStatus BeginInstall()
    {
        lock (gate)
        {
            if (installedMode) throw new InvalidOperationException("The installed Evnevan updates itself.");
            if (feedUri is null || readyClaim is not null || status.Phase is AppUpdatePhase.Downloading or AppUpdatePhase.Verifying or AppUpdatePhase.Ready or AppUpdatePhase.Installing) return status;
            installRequested = true;
            // A check is already running, so the flag makes that check start the download when it
            // finishes.
            if (status.Phase == AppUpdatePhase.Checking) return status;
            // Reuses the last verified release instead of fetching the feed again.
            if (latest is not null)
                StartInstallDownloadLocked(latest);
            else BeginCheckLocked(true);
            return status;
        }
    }

    private Task? StartInstallDownloadLocked(VerifiedRelease release)
    {
        // An equal version is allowed. For example, with 1.2.3 installed, a 1.2.0 release fails
        // with PortableIsNewer, while a 1.2.3 release proceeds.
        if (!installedMode && release.Version < installed)
        {
            installRequested = false;
            Set(status with { Phase = AppUpdatePhase.Failed, Error = PortableIsNewer });
            return null;
        }
        return StartDownloadLocked(release);
    }

    public bool MarkInstalling(ReadyUpdateClaim claim)
    {
        lock (gate)
        {
            if (!ReferenceEquals(readyClaim, claim) || status.Phase != AppUpdatePhase.Ready || status.OperationId != claim.OperationId)
                return false;
            Set(status with { Phase = AppUpdatePhase.Installing, Error = null });
            return true;
        }
    }

    public void FailInstall(ReadyUpdateClaim? claim, string error)
    {
        lock (gate)
        {
            // Without a claim the call is ignored while any operation is busy or a claim is held.
            // With a claim, it must be the current one.
            if (claim is null && (readyClaim is not null || status.Phase is AppUpdatePhase.Checking or AppUpdatePhase.Downloading or AppUpdatePhase.Verifying or AppUpdatePhase.Ready or AppUpdatePhase.Installing)
                || claim is not null && !ReferenceEquals(readyClaim, claim))
                return;
            if (claim is not null) { readyClaim = null; readyArtifactPath = null; }
            installRequested = false;
            Set(status with { Phase = AppUpdatePhase.Failed, Error = error });
        }
    }

    private Task StartDownloadLocked(VerifiedRelease release)
    {
        active?.Dispose();
        active = new CancellationTokenSource();
        var id = Guid.NewGuid().ToString("N");
        // The offer is set here so that TryClaimReady reads from the release being downloaded,
        // even when it came from latest in portable mode.
        offer = release;
        // The Msi artifact is the one downloaded in both modes.
        var artifact = release.Msi;
        Set(status with { OperationId = id, Phase = AppUpdatePhase.Downloading, ReceivedBytes = 0, TotalBytes = artifact.Size, Error = null });
        var token = active.Token;
        return currentOperationCompletion = Task.Run(() => DownloadAsync(id, artifact, token));
    }

    private async Task DownloadAsync(string id, UpdateArtifact artifact, CancellationToken token)
    {
        try
        {
            var progress = new InlineProgress<DownloadProgress>(p =>
            {
                lock (gate)
                {
                    if (status.OperationId != id || status.Phase is not (AppUpdatePhase.Downloading or AppUpdatePhase.Verifying)) return;
                    // Once the phase is Verifying, it stays Verifying even if a later report is
                    // still in the downloading stage.
                    var verifying = status.Phase == AppUpdatePhase.Verifying || p.Stage == DownloadStage.Verifying;
                    // ReceivedBytes never goes down and is clamped to the artifact size. With a
                    // size of 1000, a report of 1200 gives 1000, and a later report of 400 keeps
                    // it at 1000.
                    SetProgress(status with { Phase = verifying ? AppUpdatePhase.Verifying : AppUpdatePhase.Downloading, ReceivedBytes = Math.Max(status.ReceivedBytes, Math.Clamp(p.ReceivedBytes, 0, artifact.Size)) });
                }
            });
            // Each operation writes into its own Updates subfolder named by its id.
            var path = await downloader.DownloadAndVerifyAsync(artifact, Path.Combine(dataRoot, "Updates", id), progress, token).ConfigureAwait(false);
            // A late cancel makes this throw, so the path is not published as Ready.
            token.ThrowIfCancellationRequested();
            lock (gate)
            {
                if (status.OperationId != id || status.Phase is not (AppUpdatePhase.Downloading or AppUpdatePhase.Verifying)) return;
                readyArtifactPath = path;
                Set(status with { Phase = AppUpdatePhase.Ready, ReceivedBytes = artifact.Size });
            }
        }
        catch (Exception ex)
        {
            lock (gate)
            {
                if (status.OperationId != id || status.Phase is not (AppUpdatePhase.Downloading or AppUpdatePhase.Verifying)) return;
                installRequested = false;
                // Cancel has already changed the phase, so its own cancellation returns early
                // above. Any other cancellation ends here as Cancelled with no error.
                Set(status with { Phase = ex is OperationCanceledException ? AppUpdatePhase.Cancelled : AppUpdatePhase.Failed, Error = ex is OperationCanceledException ? null : Describe(ex) });
            }
        }
    }

    public AppUpdateStatus Cancel(string operationId)
    {
        lock (gate)
        {
            // Only the named running operation can be cancelled. The phase is changed before the
            // token fires, so the async handlers see a mismatch and drop their results.
            if (status.OperationId != operationId || status.Phase is not (AppUpdatePhase.Checking or AppUpdatePhase.Downloading or AppUpdatePhase.Verifying)) return status;
            installRequested = false;
            Set(status with { Phase = AppUpdatePhase.Cancelled, Error = null });
            active?.Cancel();
            return status;
        }
    }

    private static string Describe(Exception ex) => ex is OperationCanceledException ? "Update check timed out or was cancelled." : ex.Message;
    internal static Version Normalize(Version version) => new(version.Major, version.Minor, Math.Max(0, version.Build));
    private void Set(AppUpdateStatus next)
    {
        status = next;
        lastNotice = Environment.TickCount64;
        // The list is copied because a subscriber can unsubscribe during the callback on the same
        // thread (the lock is reentrant), which would change the list while it is being
        // enumerated.
        foreach (var subscriber in subscribers.ToArray()) Notify(subscriber, next);
    }
    private void SetProgress(AppUpdateStatus next)
    {
        // Record equality skips updates that change nothing.
        if (next == status) return;
        if (next.Phase != status.Phase || Environment.TickCount64 - lastNotice >= ProgressNoticeMilliseconds) Set(next);
        else status = next;
    }
    /// <summary>
    /// Subscriber exceptions are swallowed so that one failing handler cannot stop the others or
    /// interrupt a state change under the lock.
    /// </summary>
    private static void Notify(Action<AppUpdateStatus> subscriber, AppUpdateStatus value) { try { subscriber(value); } catch (Exception) { } }

    private sealed class Subscription : System.IDisposable
    {
        private AppUpdateService? service; private Action<AppUpdateStatus>? action; private int disposed;
        public Subscription(AppUpdateService service, Action<AppUpdateStatus> subscriber) { this.service = service; action = subscriber; }
        public void Dispose()
        {
            // Dispose is idempotent, so only the first call removes the subscriber.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            lock (service!.gate) service.subscribers.Remove(action!);
        }
    }
    /// <summary>
    /// Reports run synchronously on the downloader's thread, without Progress&lt;T&gt;'s
    /// synchronization-context posting, so the lock and phase checks in the callback see the
    /// current state.
    /// </summary>
    private sealed class InlineProgress<T>(Action<T> report) : IProgress<T> { public void Report(T value) => report(value); }
}
