using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Text.Json;
using Evnevan.Core.Accounts;
using Evnevan.Core.Avatar;
using Evnevan.Core.Games;
using Evnevan.Desktop.Rpc;

namespace Evnevan.Desktop.Modules;

/// <summary>
/// The desktop shell's avatar wire: the avatar settings and the avatar of
/// the active account.
/// </summary>
public sealed class AvatarModule : IRpcModule
{
    public const string LiveSwitch = "--avatar-live";

    private readonly HostContext context;

    public IReadOnlySet<string> Methods { get; } = new[]
    {
        "avatar_settings",
        "avatar_settings_set",
        "avatar_get",
    }.ToFrozenSet(StringComparer.Ordinal);

    public AvatarModule(HostContext context) => this.context = context;

    /// <summary>The application-wide service, over the signed-in account.</summary>
    public static AvatarService Service(HostContext context) => context.Shared(Create);

    /// <summary>The application-wide image cache.</summary>
    public static AvatarImageService Images(HostContext context) => context.Shared(CreateImages);

    /// <summary>The one shared Roblox avatar client, disposed with the host.</summary>
    internal static RobloxAvatarApi SharedApi(HostContext context) =>
        context.Shared(c =>
        {
            var api = Api(c);
            c.Lifetime.Register(api.Dispose);
            return api;
        });

    /// <summary>
    /// The image cache. Under the fixture it answers from the cached files
    /// alone, so no request leaves the machine.
    /// </summary>
    private static AvatarImageService CreateImages(HostContext context)
    {
        // Under the fixture the cache is cache-only; live mode also fetches the shared API client.
        var images = !Live(context)
            ? AvatarImageService.CacheOnly(context.DataRoot, context.Lifetime)
            : new(context.DataRoot, SharedApi(context), context.Lifetime);

        // Report a changed image to the window.
        images.Changed += () =>
            context.Events.Post("avatar", Answer(Service(context).Settings()));
        return images;
    }

    /// <summary>A new Roblox avatar client for this build and its API origin.</summary>
    internal static RobloxAvatarApi Api(HostContext context) =>
        RobloxAvatarApi.CreateDefault(GamesModule.ProductVersion(), context.Services.ApiOrigin);

    /// <summary>Whether an API origin is configured.</summary>
    public static bool Available(HostContext context) => context.Services.ApiOrigin is not null;

    private static AvatarService Create(HostContext context)
    {
        var accounts = AccountsModule.Service(context);
        // The lock makes the compare and the update of shown one step, so two change events racing
        // over the same switch retarget the service only once.
        var gate = new object();
        // This starts at the account the service is created for, so an event that leaves the
        // active account unchanged does nothing.
        var shown = accounts.Active;

        var service = new AvatarService(
            context.Lifetime,
            Available(context) ? SharedApi(context) : null,
            Images(context),
            Target(context),
            () => Target(context),
            settings => context.Events.Post("avatar", Answer(settings)));

        // Only a change of the active account retargets the service.
        accounts.Changed += _ =>
        {
            var active = accounts.Active;
            lock (gate)
            {
                if (active == shown)
                {
                    return;
                }

                shown = active;
            }

            // This is called outside the lock, so retargeting never runs while gate is held.
            service.TargetChanged();
        };
        return service;
    }

    private static AvatarTarget? Target(HostContext context)
    {
        var active = AccountsModule.Service(context).Active;
        return active is null ? null : new(active.UserId, active.Username, active.DisplayName);
    }

    private static AvatarSettingsAnswer Answer(AvatarSettings settings) =>
        AvatarSettingsAnswer.Of(settings, available: true);

    /// <summary>Whether to touch Roblox and the network at all.</summary>
    internal static bool Live(HostContext context) => !context.FixtureMode;

    public RpcLock LockFor(string method) => RpcLock.None;

    public async Task<object?> DispatchAsync(string method, JsonElement args, RpcCall call)
    {
        switch (method)
        {
            case "avatar_settings":
                AvatarService.NoArguments(args);
                // Task.Run keeps the synchronous settings read and write off the calling thread.
                return await Task.Run(() => Answer(Service(this.context).Settings()));

            case "avatar_settings_set":
            {
                var settings = AvatarService.SettingsFrom(args);
                return await Task.Run(() => Answer(Service(this.context).SetSettings(settings)));
            }

            case "avatar_get":
                AvatarService.NoArguments(args);
                return await Task.Run(() => this.GetAsync(call.Cancellation));

            default:
                throw new ArgumentException("Unsupported application request.");
        }
    }

    private async Task<object?> GetAsync(CancellationToken cancellation)
    {
        var service = Service(this.context);
        var settings = service.Settings();
        // When the avatar is hidden, the answer is null before any network or cache lookup.
        if (!settings.Show)
        {
            return null;
        }

        // Without an API origin, this goes straight to the cached image.
        if (Available(this.context))
        {
            try
            {
                var rendered = await service.GetAsync(cancellation);
                if (rendered is not null)
                {
                    return rendered;
                }
            }
            catch (RobloxApiException)
            {
                // Fall back to the cached image below.
            }
        }

        // When signed out, this falls back to the saved username, with no id or display name; with
        // neither, the answer is null.
        var target = Target(this.context) ?? (settings.Username is { } name ? new AvatarTarget(null, name, null) : null);
        return target is null ? null : await Images(this.context).GetAsync(target, cancellation);
    }
}
