using System.Collections.Frozen;
using System.Text.Json;
using Evnevan.Core.Activity;
using Evnevan.Core.Games;
using Evnevan.Desktop.Rpc;
using Evnevan.Desktop.Stats;
using Evnevan.Desktop.Watermark;

namespace Evnevan.Desktop.Modules;

public sealed class StatsModule : IRpcModule
{
    public const string NoArgumentsMessage = "This desktop action does not accept arguments.";

    private readonly HostContext context;

    public StatsModule(HostContext context)
    {
        this.context = context;
        Service(context);
    }

    public IReadOnlySet<string> Methods { get; } = FrozenSet.ToFrozenSet<string>([
        "game_stats", "fps_access", "fps_allow"
    ], StringComparer.Ordinal);

    // Built once and shared; the constructor asks for it so the readings start
    // with the module.
    internal static GameStatsService Service(HostContext context) => context.Shared(Create);

    internal static FpsAccess Access(HostContext context) => context.Shared(
        _ => new FpsAccess(new WindowsGroupSystem()));

    public RpcLock LockFor(string method) => RpcLock.None;

    public Task<object?> DispatchAsync(string method, JsonElement args, RpcCall call)
    {
        if (!Methods.Contains(method))
            throw new ArgumentException("Unsupported application request.");
        // All three methods accept only an empty object.
        if (args.ValueKind != JsonValueKind.Object || args.EnumerateObject().Any())
            throw new ArgumentException(NoArgumentsMessage);
        return method switch
        {
            "game_stats" => Task.FromResult<object?>(Contract(Service(context).Current)),
            "fps_access" => Task.Run(() => Contract(Access(context).State())),
            // Asking for access runs off the method thread.
            "fps_allow" => AllowAsync(),
            _ => throw new ArgumentException("Unsupported application request.")
        };
    }

    /// <summary>
    /// ConfigureAwait(false) keeps the result shaping off the caller's context.
    /// </summary>
    private async Task<object?> AllowAsync() =>
        Contract(await Task.Run(() => Access(context).AllowAsync()).ConfigureAwait(false));

    // ---- Wire contract -----------------------------------------------------

    // The half-second reading: where the server is, the ping and the frame rate.
    internal static object Contract(GameStats stats) =>
        new
        {
            server = stats.Server is { } place
                ? new { city = place.City, region = place.Region, country = place.Country, countryCode = place.CountryCode }
                : null,
            pingMs = stats.PingMs,
            fps = stats.Fps
        };

    // The small state shape shared with the settings page.
    internal static object Contract(FpsAccessState state) =>
        new
        {
            state = state switch
            {
                FpsAccessState.Ready => "ready",
                FpsAccessState.SignOut => "sign-out",
                FpsAccessState.Refused => "refused",
                _ => "needed"
            }
        };

    // ---- Wiring ------------------------------------------------------------

    // Stats events go out at most every half second.
    private static readonly TimeSpan EventInterval = TimeSpan.FromMilliseconds(500);

    // Runs once, behind the service, the first time any stats method asks.
    private static GameStatsService Create(HostContext context)
    {
        var service = new GameStatsService(new IcmpSender(), context.Lifetime);
        context.Lifetime.Register(service.Dispose);

        // Readings can change faster than the window needs; the throttle posts at most one per
        // interval.
        var broadcast = new EventThrottle<GameStats>(EventInterval, stats =>
            context.Events.Post("game_stats", Contract(stats)));
        service.Changed += broadcast.Push;
        service.Joined += (seen, place) =>
        {
            NotificationsModule.Service(context).ServerJoined(seen, place);
        };

        var activity = ActivityModule.Service(context);
        activity.ServerChanged += service.SetServer;
        // ServerChanged fires only on later changes, so the current server is seeded once here.
        service.SetServer(activity.Server());

        // Without log roots there is no frame meter, FrameRate stays unset and fps stays empty.
        if (ActivityModule.LogRoots(context) is null) return service;

        // The meter listens only to processes while Roblox runs and the user has
        // asked for the line.
        var meter = new FrameRateMeter(new EtwPresentSource(), Access(context), FrameRateMeter.RobloxProcessIds, null, true);
        context.Lifetime.Register(meter.Dispose);
        // A window whose process the meter has no rate for gets null.
        service.FrameRate = window => meter.Rates.TryGetValue(FrameRateMeter.ProcessOf(window), out var rate)
            ? rate
            : null;
        meter.Changed += rates =>
        {
            // With several windows no single rate applies, so the reading stays empty.
            service.SetFps(rates.Count == 1 ? rates.Values.Single() : null);
            service.NotifyFrameRates();
        };

        var wanted = new LinePreferences(context, service, meter,
            () => activity.Status().RobloxRunning);
        // Every saved state may have toggled a line, so the preferences are read again.
        context.StateSaved += wanted.Read;
        // The trace is not worth running while the user has nothing to read it on.
        activity.RunningChanged += _ => wanted.Read();
        wanted.Read();

        return service;
    }

    // One lock over both line preferences, so a write can never land behind
    // one that started later.
    private sealed class LinePreferences(
        HostContext context, GameStatsService service, FrameRateMeter meter, Func<bool> robloxRunning)
    {
        private readonly object gate = new();
        private int requested;
        private int applied;

        public void Read()
        {
            // Each read takes a larger ticket than every read before it, even though the reads
            // finish in any order.
            var ticket = Interlocked.Increment(ref requested);
            _ = Task.Run(() =>
            {
                WatermarkPreferences preferences;
                try { preferences = WatermarkPreferences.From(context.Core.LoadStateSnapshot()); }
                catch (Exception) { return; } // Malformed state never turns either reader on.
                // A state with no watermark preferences leaves both readers as they were.
                if (preferences is null) return;
                lock (gate)
                {
                    // A read that started before the last applied one is dropped, so older
                    // preferences never overwrite newer ones.
                    if (ticket < applied) return;
                    applied = ticket;
                    service.SetPingWanted(preferences.Enabled && preferences.Lines.Ping);
                    // A failing meter must not undo the ping setting already applied, so its error
                    // is swallowed.
                    try { meter.SetWanted(preferences.Enabled && preferences.Lines.Fps && robloxRunning()); }
                    catch (Exception) { }
                }
            });
        }
    }
}
