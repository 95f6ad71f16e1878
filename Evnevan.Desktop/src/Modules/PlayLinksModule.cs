/*
 * Serves four RPC methods that report or change play-link state on a shared PlayLinks instance
 * obtained through the host context. Watch queues the instance's startup work, then more work each
 * time state is saved. Dispatch checks the method and arguments, waits up to ten seconds for
 * queued work to settle, then runs the operation on the thread pool.
 */
using System.Collections.Frozen;
using System.Text.Json;
using Evnevan.Desktop.Rpc;

namespace Evnevan.Desktop.Modules;

public sealed class PlayLinksModule : IRpcModule
{
    public const string NoArgumentsMessage = "This desktop action does not accept arguments.";
    public const string SetArgumentsMessage = "Send on as true or false.";
    static readonly TimeSpan SettleLimit = TimeSpan.FromSeconds(10);
    readonly HostContext context;

    public IReadOnlySet<string> Methods { get; } = new[]
    {
        "play_links_status", "play_links_set", "play_links_reclaim", "play_links_open_windows"
    }.ToFrozenSet(StringComparer.Ordinal);

    public PlayLinksModule(HostContext context) => this.context = context;

    public static PlayLinks Service(HostContext context) => context.Shared(Create);

    static PlayLinks Create(HostContext context)
    {
        if (!context.FixtureMode)
            return PlayLinks.ForCurrentInstallation(context.DataRoot, context.Core.HasVerifiedManagedSelection);
        return new PlayLinks(new InstalledIdentity(false, ""), () => false, new NoProtocolRegistry(),
            new NoProtocolAssociations(), () => { }, context.DataRoot);
    }

    public static void Watch(HostContext context)
    {
        var links = Service(context);
        links.Queue(links.Started);
        // Each later state save queues another Changed step behind the earlier work.
        context.StateSaved += () => links.Queue(links.Changed);
    }

    public RpcLock LockFor(string method) => RpcLock.Exclusive;

    public async Task<object?> DispatchAsync(string method, JsonElement args, RpcCall call)
    {
        if (!Methods.Contains(method)) throw new ArgumentException("Unsupported application request.");
        // Only play_links_set reads an argument; the other methods must send an empty object, and
        // their false result is never used.
        var on = method == "play_links_set" ? On(args) : NoArguments(args);
        var links = Service(context);
        // A timeout is swallowed, so the call goes ahead after ten seconds even if queued work is
        // unfinished; cancellation still propagates.
        try { await links.Settled.WaitAsync(SettleLimit, call.Cancellation); }
        catch (TimeoutException) { }
        return method switch
        {
            "play_links_status" => await Task.Run(links.Status),
            "play_links_set" => await Task.Run(() => links.Set(on)),
            "play_links_reclaim" => await Task.Run(links.Reclaim),
            _ => new { message = await Task.Run(links.OpenWindowsDefaultApps) }
        };
    }

    static bool NoArguments(JsonElement args)
    {
        // Null, arrays, or objects with any property, such as {"x":1}, are rejected.
        if (args.ValueKind != JsonValueKind.Object || args.EnumerateObject().Any())
            throw new ArgumentException(NoArgumentsMessage);
        return false;
    }

    static bool On(JsonElement args)
    {
        // Requires exactly one property, on, holding a JSON boolean; {"on":"true"} and
        // {"on":true,"x":1} both fail.
        if (args.ValueKind != JsonValueKind.Object || args.EnumerateObject().Count() != 1
            || !args.TryGetProperty("on", out var value) || value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new ArgumentException(SetArgumentsMessage);
        return value.GetBoolean();
    }
}
