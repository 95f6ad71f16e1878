using System.Collections.Frozen;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using Evnevan.Core.Activity;
using Evnevan.Core.Games;
using Evnevan.Core.Social;
using Evnevan.Desktop.Rpc;

namespace Evnevan.Desktop.Modules;

// Friends and presence. Signing in and every read of Roblox are network work
// that must never block the thread that answers the window, so each method runs
// off it.
public sealed class SocialModule : IRpcModule
{
    private readonly HostContext context;

    public SocialModule(HostContext context)
    {
        this.context = context;
        // Creating the service here starts it with the module when social is configured, not on
        // the first request.
        Service(context);
    }

    // Null when social is not configured, so its methods answer as unavailable.
    public static SocialService? Service(HostContext context) =>
        context.Services.SocialConfigured ? context.Shared(Create) : null;

    public IReadOnlySet<string> Methods => SocialService.Methods;
    public RpcLock LockFor(string method) => RpcLock.None;

    public Task<object?> DispatchAsync(string method, JsonElement args, RpcCall call)
    {
        // Unknown names are refused even when social is unavailable, so an unconfigured host never
        // answers for them.
        if (!SocialService.Methods.Contains(method))
            throw new ArgumentException("Unsupported application request.");
        var service = Service(context);
        return service is null
            ? SocialService.UnavailableAsync(method, args)
            : Task.Run(() => service.DispatchAsync(method, args, call.Cancellation));
    }

    private static SocialService Create(HostContext context)
    {
        var activity = ActivityModule.Service(context);
        // The product's own version names the client to Roblox.
        var version = ProductVersion();
        var headshots = context.FixtureMode ? null : RobloxPublicApi.CreateDefault(version);
        var service = new SocialService(new SocialServiceOptions
        {
            DataRoot = context.DataRoot,
            PublicRoot = context.PublicRoot,
            ApiOrigin = context.Services.ApiOrigin,
            ClientId = context.Services.RobloxOAuthClientId,
            UserAgent = string.Concat("Evnevan/", version),
            // Fixtures never spawn a browser.
            OpenBrowser = context.FixtureMode ? null : OpenRobloxConsent,
            Post = change => context.Events.Post("social", change),
            FriendsLoaded = seen => NotificationsModule.Service(context).FriendsLoaded(seen),
            Sources = new SocialSources
            {
                Activity = activity.Status,
                Playtime = now => activity.Stats(now, TimeZoneInfo.Local, null),
                Workspace = cancellation => WorkspaceAsync(context),
                WindowVisible = () => context.Window.State.Visible,
                WatchFriends = () => NotificationsModule.Service(context).Settings.FriendActivity
            },
            CacheBaseUrl = "https://evnevan-cache.example/",
            DownloadAvatar = headshots is null ? null : headshots.DownloadImageAsync
        });
        activity.Changed += _ => service.Wake();
        context.StateSaved += service.StateSaved;
        // A change to Pro or to the sessions is announced through the accounts module.
        service.ProChanged += () => AccountsModule.Service(context).Announce();
        service.SessionsChanged += () => AccountsModule.Service(context).Announce();
        // Headshots is null in fixture mode, hence the conditional dispose.
        context.Lifetime.Register(() => { service.Dispose(); headshots?.Dispose(); });
        service.Start();
        return service;
    }

    // The consent page and nothing else.
    private static void OpenRobloxConsent(Uri uri)
    {
        // Scheme, host and path must all match exactly; only the query may vary.
        if (uri.Scheme != Uri.UriSchemeHttps || uri.Host != "apis.roblox.com" ||
            uri.AbsolutePath != "/oauth/v1/authorize")
            throw new InvalidOperationException("Only Roblox's consent page opens for signing in.");
        // The shell may start no new process and return null; any handle it does return is
        // released at once.
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
    }

    private static async Task<WorkspaceFacts> WorkspaceAsync(HostContext context)
    {
        var state = context.Core.LoadStateSnapshot();
        var packs = await context.Core.ExecuteAsync("packs_list", NoArguments);
        return WorkspaceFacts.From(state, packs as System.Text.Json.Nodes.JsonNode);
    }

    private static string ProductVersion()
    {
        var assembly = System.Reflection.Assembly.GetEntryAssembly()
            ?? typeof(SocialModule).Assembly;
        var text = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "";
        // Keep letters, digits, dots, dashes and underscores, at most 40 of them,
        // and fall back when the first one kept is not a letter or digit.
        var kept = new string(text.Where(ch => char.IsAsciiLetterOrDigit(ch) ||
            ch is '-' or '.' or '_').Take(40).ToArray());
        // Examples: "v 2.0" keeps "v2.0"; "-rc" starts with a dash and falls back to "0.0.0"; an
        // assembly without the attribute gives "" and also falls back.
        return kept.Length > 0 && char.IsAsciiLetterOrDigit(kept[0]) ? kept : "0.0.0";
    }

    private static readonly System.Text.Json.JsonElement NoArguments =
        System.Text.Json.JsonSerializer.SerializeToElement(new { });
}
