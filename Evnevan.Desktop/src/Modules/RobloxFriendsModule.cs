using System.Collections.Frozen;
using System.Text.Json;
using Evnevan.Core.Accounts;
using Evnevan.Core.Friends;
using Evnevan.Core.Games;
using Evnevan.Core.Social;
using Evnevan.Desktop.Rpc;

namespace Evnevan.Desktop.Modules;

public sealed class RobloxFriendsModule : IRpcModule
{
    public const string NoArgumentsMessage = "This desktop action does not accept arguments.";
    readonly HostContext context;

    public IReadOnlySet<string> Methods { get; } = new[]
    {
        "roblox_friends", "roblox_friends_refresh"
    }.ToFrozenSet(StringComparer.Ordinal);

    public RobloxFriendsModule(HostContext context) => this.context = context;

    public static RobloxFriendsService Service(HostContext context) => context.Shared(Create);

    static RobloxFriendsService Create(HostContext context)
    {
        var accounts = AccountsModule.Service(context);
        var social = SocialModule.Service(context);
        var live = AvatarModule.Live(context);
        // When AvatarModule.Live is false, the API and the headshot downloader are both null.
        var api = live ? RobloxFriendsApi.CreateDefault(GamesModule.ProductVersion()) : null;
        var service = new RobloxFriendsService(new RobloxFriendsOptions
        {
            DataRoot = context.DataRoot,
            PublicRoot = context.PublicRoot,
            CacheBaseUrl = RobloxFriendsOptions.DefaultCacheBaseUrl,
            Api = api,
            DownloadHeadshot = live
                ? async (url, token) => await AvatarModule.SharedApi(context).DownloadPictureAsync(url, RobloxFriendsService.MaxHeadshotBytes, token)
                    ?? throw new RobloxApiException("Roblox sent an answer Evnevan could not read.")
                : null,
            ActiveAccount = () => accounts.Active?.UserId,
            KnownAccounts = () => accounts.KnownUserIds,
            WindowVisible = () => context.Window.State.Visible,
            EvnevanMarks = social is null ? null : social.EvnevanMarksAsync,
            Lifetime = context.Lifetime
        });
        // Pushes every list change to the web interface and wakes the service when accounts
        // change.
        service.Changed += list => context.Events.Post("roblox_friends", list);
        accounts.Changed += _ => service.Wake();
        if (social is not null) social.SessionChanged += service.MarksDue;
        // The service is disposed before the API it uses.
        context.Lifetime.Register(() => { service.Dispose(); api?.Dispose(); });
        return service;
    }

    public RpcLock LockFor(string method) => RpcLock.None;

    public async Task<object?> DispatchAsync(string method, JsonElement args, RpcCall call)
    {
        // Arguments are checked before the method name, so an unknown method sent with arguments
        // gets the arguments message.
        if (args.ValueKind != JsonValueKind.Object || args.EnumerateObject().Any())
            throw new ArgumentException(NoArgumentsMessage);
        return method switch
        {
            "roblox_friends" => await Task.Run(() => Service(context).List()),
            "roblox_friends_refresh" => await Task.Run(() => Service(context).Refresh()),
            _ => throw new ArgumentException("Unsupported application request.")
        };
    }
}
