using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.Json;
using Evnevan.Update;

namespace Evnevan.Desktop;

/// <summary>
/// Connects the update service to the web page. It checks page requests, runs them under one lock,
/// and passes every status the page can read through Present, so only the listed messages reach the
/// page.
/// </summary>
public sealed class AppUpdateBridge
{
    internal const string InstallFailed = "Evnevan could not be installed. Try again.";
    internal const string InstallBusy =
        "Windows is installing something else. Try again when it is done.";
    internal const string InstallRestart =
        "Restart Windows to finish installing Evnevan, then open it from the Start menu.";
    internal const string InstallCancelled = "The install was cancelled.";
    internal const string InstalledButNotOpened =
        "Evnevan is installed. Open it from the Start menu or your desktop.";
    internal const string NotRegistered =
        "This copy is in the install folder but Windows does not list it. " +
        "Download Evnevan from the website and install it again.";

    // Messages the service may put on a status, as opposed to whatever an exception happened to
    // say. Anything else is a fault, whose wording can carry a path or process detail, and is
    // shown as the fixed message below instead.
    private static readonly HashSet<string> SafeMessages = new()
    {
        InstallFailed,
        InstallBusy,
        InstallRestart,
        InstallCancelled,
        InstalledButNotOpened,
        NotRegistered,
        AppUpdateService.PortableIsNewer
    };

    private readonly AppUpdateService service;
    private readonly AppUpdateIdentity identity;
    private readonly Action<ReadyUpdateClaim, bool> handoff;
    private readonly Action<Uri> openDownload;
    private readonly Func<ReadyUpdateClaim, Task<UpdateInstallResultKind>> installPortable;
    private readonly Func<Version?> installedCopyVersion;
    private readonly bool runningFromInstallFolder;
    private readonly object gate = new();
    private ReadyUpdateClaim? installing;
    private int installStarted;
    internal Timer Rechecks { get; }

    // A running app has to learn about the update without asking, so the feed is re-read on an
    // interval instead of only when the page is open.
    private static readonly TimeSpan Recheck = TimeSpan.FromHours(6);

    /// <summary>
    /// Wiring for the running app. The in-place handoff starts the staged updater, download links
    /// open through the shell in the default browser, and portable copies install through Windows
    /// Installer.
    /// </summary>
    public AppUpdateBridge(AppUpdateService service, AppUpdateIdentity identity)
        : this(service, identity, StartInstalledHelper, uri =>
            {
                // Only the process handle is released here. The browser that was started keeps
                // running.
                using var start = System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri)
                    {
                        UseShellExecute = true
                    });
            }, InstallFromPortableAsync, InstalledCopyVersion, RunningFromInstallFolder())
    {
    }

    internal AppUpdateBridge(
        AppUpdateService service,
        AppUpdateIdentity identity,
        Action<ReadyUpdateClaim, bool> handoff,
        Action<Uri> openDownload,
        Func<ReadyUpdateClaim, Task<UpdateInstallResultKind>>? installPortable = null,
        Func<Version?>? installedCopyVersion = null,
        bool runningFromInstallFolder = false)
    {
        this.service = service;
        this.identity = identity;
        this.handoff = handoff;
        this.openDownload = openDownload;
        // With no installer supplied, a portable install always reports Failed.
        this.installPortable = installPortable ??
                               (_ => Task.FromResult(UpdateInstallResultKind.Failed));
        // With no probe supplied, no installed copy is ever found, so StartInstall never treats
        // the installed copy as current.
        this.installedCopyVersion = installedCopyVersion ?? (() => null);
        this.runningFromInstallFolder = runningFromInstallFolder;
        // Subscribes before the first check so OnStatus sees the statuses that check produces.
        service.Subscribe(OnStatus);
        service.BeginCheck();
        // The first recheck comes six hours after construction, then every six hours. The timer is
        // held in a property so it stays referenced while the bridge lives.
        Rechecks = new Timer(_ => service.BeginCheck(), null, Recheck, Recheck);
    }

    private static bool RunningFromInstallFolder()
    {
        try
        {
            // Compares against the exact installed path: a portable build with the same file
            // name elsewhere is not the installed copy.
            return string.Equals(
                Path.GetFullPath(Environment.ProcessPath ?? ""),
                InstalledExe,
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception)
            when (exception is ArgumentException or NotSupportedException or
                  PathTooLongException)
        {
            // A process path that cannot be resolved counts as not the installed copy.
            return false;
        }
    }

    // Runs on a thread pool thread: consuming the pending install result, pruning the staging
    // folder and building the identity all touch the disk.
    public static Task<AppUpdateBridge> CreateForCurrentProcessAsync(string dataRoot) =>
        Task.Run(() =>
        {
            // A result left by an earlier install is read once here and given to the service as
            // its first install result.
            var installResult = UpdateResultStore.TryConsume(dataRoot);
            UpdateResultStore.PruneStaging(dataRoot, DateTimeOffset.UtcNow);
            var identity = AppUpdateIdentity.FromCurrentProcess();
            var installedMode = identity.Eligible;
            var http = ArtifactDownload.CreateHttpClient();
            // Trust may be null. The service then gets no feed URL and an empty key set.
            var trust = UpdateRuntimeTrust.Current;
            return new AppUpdateBridge(
                new AppUpdateService(trust?.FeedUrl, InstalledVersion, installedMode, http,
                    trust?.FeedKeys ?? new Dictionary<string, System.Security.Cryptography.RSA>(),
                    new ArtifactDownload(http, UpdateRuntimeTrust.DownloadVerifier(trust),
                        new DriveFreeSpaceProbe()),
                    dataRoot: dataRoot,
                    initialInstallResult: installResult, replayInstallResultToSink: installedMode),
                identity);
        });

    /// <summary>
    /// An assembly with no version reads as 0.0.0.
    /// </summary>
    private static Version InstalledVersion =>
        typeof(AppUpdateBridge).Assembly.GetName().Version ?? new Version(0, 0, 0);

    // The status shown before a bridge exists: updates are disabled.
    public static AppUpdateStatus StartingStatus() =>
        AppUpdateStatus.Disabled(InstalledVersion, portable: true);

    // JS/host isolation: anything the client could read is presented here, not only on the service
    // event, so the direct responses (check/apply/open_download) and the first get_app_update
    // before the service has produced a status cannot hand back the exception wording either.
    private static AppUpdateStatus Present(AppUpdateStatus status)
    {
        // A null Error passes unchanged. Any error not in SafeMessages is replaced.
        if (status.Error is not null && !SafeMessages.Contains(status.Error))
        {
            return status with
            {
                Error = "Evnevan could not check or prepare this update. " +
                        "Check your connection and try again."
            };
        }

        return status;
    }

    public AppUpdateStatus Status() => Present(service.Current);

    public AppUpdateStatus BeginCheck(bool manual)
    {
        // The gate serializes check, cancel, download and install requests from every window.
        lock (gate)
        {
            return Present(service.BeginCheck(manual));
        }
    }

    public AppUpdateStatus Cancel(string? operationId)
    {
        lock (gate)
        {
            return Present(service.Cancel(operationId));
        }
    }

    private AppUpdateStatus StartDownload()
    {
        lock (gate)
        {
            if (!identity.Eligible)
            {
                throw new InvalidOperationException(
                    "Only the trusted installed Evnevan can update in place.");
            }

            // Anything but Available is already doing that work, so a second call is a harmless replay.
            return Present(service.Current.Phase == AppUpdatePhase.Available
                ? service.BeginDownload()
                : service.Current);
        }
    }

    /// <summary>
    /// Callers hold gate. Returns a claim only for an eligible installed copy with an update in the
    /// Ready phase. The service hands out at most one claim per ready update.
    /// </summary>
    private ReadyUpdateClaim? ClaimReadyUpdate()
    {
        var status = service.Current;
        return !status.Portable &&
               status.Phase == AppUpdatePhase.Ready &&
               status.OperationId is { } operationId &&
               identity.Eligible
            ? service.TryClaimReady(operationId)
            : null;
    }

    public object StartHelper()
    {
        ReadyUpdateClaim claim;
        lock (gate)
        {
            if (!identity.Eligible)
            {
                throw new InvalidOperationException(
                    "Only the trusted installed Evnevan can update in place.");
            }

            // The claim owns the verified update exclusively and keeps a second window from
            // starting a competing install.
            claim = ClaimReadyUpdate() ??
                    throw new InvalidOperationException("A verified update is not ready to install.");
        }

        // The handoff runs outside the lock, so a slow updater start does not block other
        // requests. The claim already keeps competing installs out.
        try
        {
            // true asks the updater to relaunch the app after installing.
            handoff(claim, true);
        }
        catch
        {
            // No helper was launched, so the claim goes back for a retry.
            service.ReleaseReadyClaim(claim);
            // The handoff's own exception wording is dropped, and the page sees this fixed text.
            throw new InvalidOperationException("The updater could not start. Check for updates and " +
                                                "try again.");
        }
        return new { message = "Evnevan will close to install the update." };
    }

    /// <summary>
    /// The quit path. It returns true only when the updater was handed the update. false means the
    /// app quits without installing.
    /// </summary>
    public bool TryInstallOnQuit()
    {
        ReadyUpdateClaim? claim;
        lock (gate)
        {
            claim = ClaimReadyUpdate();
        }

        if (claim is null)
        {
            return false;
        }

        try
        {
            // false: the user is quitting, so the app is not relaunched.
            handoff(claim, false);
            return true;
        }
        catch (Exception)
        {
            service.ReleaseReadyClaim(claim);
            return false;
        }
    }

    private object OpenDownload()
    {
        lock (gate)
        {
            // Only a portable ZIP URL that the service authenticated is ever opened.
            var url = service.AvailablePortableZipUrl ??
                      throw new InvalidOperationException(
                          "No authenticated portable download is available.");
            openDownload(url);
            return new
            {
                message = "Opened the verified ZIP download. " +
                          "Close Evnevan and replace your portable files manually."
            };
        }
    }

    private AppUpdateStatus StartInstall()
    {
        var current = false;
        AppUpdateStatus result;
        lock (gate)
        {
            var status = service.Current;
            if (!status.Portable || identity.Eligible)
            {
                throw new InvalidOperationException(
                    "This Evnevan is installed already and updates itself.");
            }

            // A build no package system labels cannot install itself, and asking it to is a bug in
            // the caller, not an install problem, so it stays an exception.
            if (status.Phase == AppUpdatePhase.Unsupported)
            {
                throw new InvalidOperationException("This build of Evnevan cannot install itself.");
            }

            // From INSIDE the install folder this probe is only "not a portable build": a copy the
            // user downloaded and ran there reads as exactly that, because per-user MSIs install
            // into %LocalAppData%\Programs. Opening an MSI would then replace the running copy and
            // launch it again on top of itself.
            if (runningFromInstallFolder)
            {
                // Records NotRegistered as the install failure instead of opening an installer.
                service.FailInstall(null, NotRegistered);
                return Present(service.Current);
            }

            // The larger of the two versions the status knows, so the installed copy counts as
            // current only when it is not older than the latest verified release.
            var known = Max(ParseOrZero(status.InstalledVersion),
                ParseOrZero(status.LatestVerifiedVersion));

            // While an update is being fetched, is ready or is installing, the installed copy is
            // not asked and the install goes ahead.
            if (status.Phase is not (AppUpdatePhase.Downloading or AppUpdatePhase.Verifying or
                AppUpdatePhase.Ready or AppUpdatePhase.Installing))
            {
                var installed = installedCopyVersion();
                // A null probe result, meaning no valid installed copy, never counts as current.
                current = installed is not null && installed >= known;
            }

            // When the installed copy is current, the status is returned unchanged and no install
            // starts.
            result = current ? status : service.BeginInstall();
        }

        // The event is raised after the lock is released, so handlers never run while gate is
        // held.
        if (current)
        {
            InstalledCopyReady?.Invoke();
        }

        return Present(result);
    }

    // Called when the installed copy did not start: the install claim is released and the user is
    // told to open it.
    public void InstalledCopyDidNotOpen()
    {
        ReadyUpdateClaim? claim;
        lock (gate)
        {
            // Clearing both fields lets the next Ready status start a fresh install.
            claim = installing;
            installing = null;
            Interlocked.Exchange(ref installStarted, 0);
        }

        // Runs outside the lock. The claim is null when no install was in progress.
        service.FailInstall(claim, InstalledButNotOpened);
    }

    /// <summary>
    /// installStarted goes from 0 to 1 here, so at most one InstallAsync runs at a time. Every
    /// failure path sets it back to 0.
    /// </summary>
    private void OnStatus(AppUpdateStatus status)
    {
        if (status.Portable && status.Phase == AppUpdatePhase.Ready && status.OperationId is { } id &&
            Interlocked.CompareExchange(ref installStarted, 1, 0) == 0)
        {
            // InstallAsync turns installer exceptions into a Failed result itself.
            _ = Task.Run(() => InstallAsync(id));
        }
    }

    private async Task InstallAsync(string operationId)
    {
        UpdateInstallResultKind result;
        ReadyUpdateClaim claim;
        lock (gate)
        {
            // Claiming and marking happen under one lock. If either step fails, the claim is
            // released and the flag is reset so a later Ready status can retry.
            var verified = service.TryClaimReady(operationId);
            if (verified is null || !service.MarkInstalling(verified))
            {
                if (verified is not null)
                {
                    service.ReleaseReadyClaim(verified);
                }

                Interlocked.Exchange(ref installStarted, 0);
                return;
            }

            // Kept so InstalledCopyDidNotOpen can release this claim.
            installing = verified;
            claim = verified;
        }

        try
        {
            // Runs outside the lock, because an install can take a long time.
            result = await installPortable(claim).ConfigureAwait(false);
        }
        catch (Exception)
        {
            result = UpdateInstallResultKind.Failed;
        }

        // Success alone is not enough: the installed copy must report exactly the claimed version.
        // On this path installing and installStarted stay set, so no second install starts until
        // InstalledCopyDidNotOpen clears them.
        if (result == UpdateInstallResultKind.Success &&
            installedCopyVersion() == claim.Version)
        {
            InstalledCopyReady?.Invoke();
        }
        else
        {
            lock (gate)
            {
                installing = null;
                Interlocked.Exchange(ref installStarted, 0);
            }

            // Each result maps to a message in SafeMessages, so Present shows it as written.
            service.FailInstall(claim, result switch
            {
                UpdateInstallResultKind.ElevationRequired => InstallBusy,
                UpdateInstallResultKind.RestartRequired => InstallRestart,
                UpdateInstallResultKind.Cancelled => InstallCancelled,
                _ => InstallFailed
            });
        }
    }

    public event Action? InstalledCopyReady;

    /// <summary>
    /// Every status a subscriber receives passes through Present first.
    /// </summary>
    public IDisposable Subscribe(Action<AppUpdateStatus> onChange) =>
        service.Subscribe(status => onChange(Present(status)));

    /// <summary>
    /// Accepts only the listed methods. Every action except cancel takes an empty object: {}
    /// passes, while [], null or {"x":1} throw.
    /// </summary>
    public static void ValidateArguments(string method, JsonElement args)
    {
        if (method == "app_update_cancel")
        {
            RequireOperationId(args);
            return;
        }

        if (method is not ("app_update_check" or "app_update_status" or "app_update_start" or
            "app_update_apply" or "app_update_open_download" or "app_install_start"))
        {
            throw new ArgumentException("Unsupported app update request.");
        }

        if (args.ValueKind != JsonValueKind.Object || args.EnumerateObject().Any())
        {
            throw new ArgumentException("This app update action does not accept arguments.");
        }
    }

    public static string RequireOperationId(JsonElement args)
    {
        if (args.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException("An operation ID is required.");
        }

        var properties = args.EnumerateObject().ToArray();
        // Exactly one non-blank string property named operationId. {"operationId":"a"} passes.
        // {"operationId":" "} or any extra property throws.
        if (properties.Length != 1 ||
            properties[0].Name != "operationId" ||
            properties[0].Value.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(properties[0].Value.GetString()))
        {
            throw new ArgumentException("Supply only a nonempty operation ID.");
        }

        return properties[0].Value.GetString()!;
    }

    public object Dispatch(string method, JsonElement args)
    {
        // Validation runs first, so the switch only ever sees known methods with well-formed
        // arguments.
        ValidateArguments(method, args);
        return method switch
        {
            "app_update_status" => Status(),
            "app_update_check" => BeginCheck(true),
            "app_update_start" => StartDownload(),
            "app_update_cancel" => Cancel(RequireOperationId(args)),
            "app_update_apply" => StartHelper(),
            "app_update_open_download" => OpenDownload(),
            "app_install_start" => StartInstall(),
            _ => throw new ArgumentException("Unsupported app update request.")
        };
    }

    private static Version ParseOrZero(string? value) =>
        Version.TryParse(value, out var parsed)
            ? new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build))
            : new Version(0, 0, 0);

    private static Version Max(Version a, Version b) => a >= b ? a : b;

    private static void StartInstalledHelper(ReadyUpdateClaim claim, bool relaunch)
    {
        // Numbers are formatted with the invariant culture so the updater never sees
        // locale-specific digits or separators.
        UpdaterHandoff.StageAndStart(
            UpdaterCommand.Parse([
                "--parent-pid", Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
                "--msi", claim.Path,
                "--sha256", claim.Sha256,
                "--size", claim.Size.ToString(CultureInfo.InvariantCulture),
                "--version", claim.Version.ToString(3),
                "--relaunch", relaunch ? "1" : "0"
            ], Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)),
            UpdateRuntimeTrust.Publisher,
            claim.Feed);
    }

    private static Task<UpdateInstallResultKind> InstallFromPortableAsync(ReadyUpdateClaim claim) =>
        PortableInstall.RunAsync(claim, new WindowsInstallerRunner(),
            UpdateRuntimeTrust.DownloadVerifier(UpdateRuntimeTrust.Current),
            new WindowsMsiVersionReader());

    private static string LocalAppData =>
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>
    /// The fixed path that the per-user MSI installs to.
    /// </summary>
    private static string InstalledExe =>
        Path.Combine(LocalAppData, "Programs", "Evnevan Player", "Evnevan.exe");

    // The installed copy's version, only when it is installed, registered for this user and
    // passes the publisher's launch validation.
    internal static Version? InstalledCopyVersion()
    {
        try
        {
            // Registration and launch validation run only when the installed marker reports an
            // install.
            return InstalledIdentity.From(InstalledExe, LocalAppData,
                       InstalledIdentity.ReadInstallerMarker).IsInstalled &&
                   AppUpdateIdentity.HasPerUserMsiRegistration()
                ? new WindowsAppLauncher(LocalAppData, UpdateRuntimeTrust.Publisher)
                    .ValidateFixedPath(InstalledExe)
                : null;
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or ArgumentException or
                  InvalidDataException or System.Security.Cryptography.CryptographicException or
                  ExternalException or InvalidOperationException or NotSupportedException)
        {
            // Any of these failures reads as no installed copy.
            return null;
        }
    }

    /// <summary>
    /// Throws when validation fails or the launcher reports that nothing started. The caller
    /// decides what the user sees.
    /// </summary>
    internal static void OpenInstalledCopy()
    {
        var launcher = new WindowsAppLauncher(LocalAppData, UpdateRuntimeTrust.Publisher);
        launcher.ValidateFixedPath(InstalledExe);
        launcher.LaunchFixedPath(InstalledExe);
        if (!launcher.Launched)
        {
            throw new InvalidOperationException("The installed Evnevan did not start.");
        }
    }
}
