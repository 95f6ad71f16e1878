using System.Collections.Frozen;
using System.Text.Json;
using Evnevan.Core.Activity;
using Evnevan.Core.Discord;
using Evnevan.Core.Games;
using Evnevan.Desktop.Rpc;

namespace Evnevan.Desktop.Modules;

/// <summary>
/// Evnevan's activity on Discord: the shared service, the look-up of a reported
/// place against the catalog, and the status the page asks for.
/// </summary>
public sealed partial class DiscordModule : IRpcModule
{
    public const string PipePrefixSwitch = "--discord-pipe-prefix";

    private readonly HostContext context;

    public DiscordModule(HostContext context)
    {
        this.context = context;
        // Built here so the shared service exists once the module is created, not on the first
        // status request.
        Service(context);
    }

    public IReadOnlySet<string> Methods { get; } =
        new[] { "discord_status" }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// One instance per host; absent exactly when no client id is configured
    /// for this build.
    /// </summary>
    public static DiscordService? Service(HostContext context)
    {
        if (context.Services.DiscordClientId is not { } clientId)
        {
            return null;
        }
        return context.Shared(host => Create(host, clientId));
    }

    public RpcLock LockFor(string method) => RpcLock.None;

    public Task<object?> DispatchAsync(string method, JsonElement args, RpcCall call)
    {
        if (method != "discord_status")
        {
            throw new ArgumentException("Unsupported application request.");
        }
        // Only an empty object is accepted. null, arrays and any key are refused.
        if (args.ValueKind != JsonValueKind.Object || args.EnumerateObject().Any())
        {
            throw new ArgumentException("This desktop action does not accept arguments.");
        }
        // Without a client id the page gets an all-off status instead of an error.
        return Task.FromResult<object?>(Service(context)?.Status()
            ?? new DiscordStatus(false, false, null));
    }

    /// <summary>
    /// Fixture hosts get no pipe prefix.
    /// </summary>
    private static string? PipePrefix(HostContext context)
        => context.FixtureMode ? null : "discord-ipc-";

    /// <summary>
    /// The catalog game behind a reported universe or, failing that, place.
    /// A failed catalog request reads as no game.
    /// </summary>
    private static async Task<PresenceGame?> LookUpAsync(
        HostContext context, string? universeId, string? placeId, CancellationToken cancellation)
    {
        var catalog = GamesModule.Catalog(context);
        GameInfo? info;
        try
        {
            // When both ids are given, the universe wins. The place is resolved only when the
            // universe is absent.
            info = universeId is not null
                ? (await catalog.Get([universeId], cancellation)).FirstOrDefault()
                : placeId is not null
                    ? (await catalog.Resolve([placeId], cancellation)).FirstOrDefault()?.Game
                    : null;
        }
        catch (RobloxApiException)
        {
            // Only catalog API failures read as no game. Cancellation and other exceptions still
            // propagate.
            return null;
        }
        return info is null
            ? null
            : new PresenceGame(info.UniverseId, info.RootPlaceId, info.Name, info.Creator,
                catalog.IconSourceUrl(info.UniverseId));
    }

    /// <summary>Runs the work and contains any failure.</summary>
    private static void Quietly(Action work)
    {
        // Every exception is swallowed, cancellation included.
        try { work(); }
        catch (Exception) { }
    }
}
