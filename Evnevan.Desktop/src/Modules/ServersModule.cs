using System.Collections.Frozen;
using System.Text.Json;
using Evnevan.Core.Games;
using Evnevan.Core.Servers;
using Evnevan.Desktop.Rpc;

namespace Evnevan.Desktop.Modules;

// Private servers.
public sealed class ServersModule(HostContext context) : IRpcModule
{
    public IReadOnlySet<string> Methods { get; } = FrozenSet.ToFrozenSet<string>(
        ["servers_list", "servers_add", "servers_rename", "servers_delete"], StringComparer.Ordinal);

    public RpcLock LockFor(string method) => RpcLock.None;

    public static PrivateServers Service(HostContext context) =>
        context.Shared(Create);

    private static PrivateServers Create(HostContext context)
    {
        var servers = new PrivateServers(context.DataRoot,
            (placeId, cancellation) => UniverseOf(context, placeId, cancellation), null, context.Lifetime);
        // The store is disposed when the host lifetime ends, not per request.
        context.Lifetime.Register(servers.Dispose);
        return servers;
    }

    // The games catalog answers for the place.
    private static async Task<string?> UniverseOf(HostContext context, string placeId, CancellationToken cancellation)
    {
        var resolved = await GamesModule.Catalog(context).Resolve([placeId], cancellation);
        // Resolve may return other places or none, so only an exact PlaceId match counts; null
        // when the place is not found or has no game.
        return resolved.FirstOrDefault(place => place.PlaceId == placeId)?.Game?.UniverseId;
    }

    public async Task<object?> DispatchAsync(string method, JsonElement args, RpcCall call)
    {
        var servers = Service(context);
        switch (method)
        {
            case "servers_list":
                // Arguments are parsed here, before any work is queued, so malformed input fails
                // without touching the store.
                var universeId = PrivateServers.ListArgs(args);
                return await Task.Run(() => servers.List(universeId));
            case "servers_add":
                var added = PrivateServers.AddArgs(args);
                return await Task.Run(() => servers.AddAsync(added.PlaceId, added.LinkCode, added.Name, call.Cancellation));
            case "servers_rename":
                var renamed = PrivateServers.RenameArgs(args);
                return await Task.Run(() => servers.Rename(renamed.Id, renamed.Name));
            case "servers_delete":
                var deleted = PrivateServers.DeleteArgs(args);
                await Task.Run(() => servers.Delete(deleted));
                // Delete has no result, so a fixed acknowledgement is sent.
                return new { deleted = true };
            default:
                throw new ArgumentException("Unsupported application request.");
        }
    }
}
