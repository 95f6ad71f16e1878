using System.Collections.Frozen;
using System.Text.Json;
using Evnevan.Desktop.Rpc;

namespace Evnevan.Desktop.Modules;

public sealed class PacksModule : IRpcModule
{
    public IReadOnlySet<string> Methods { get; } = new[]
    {
        "packs_list", "packs_save", "packs_delete", "packs_import", "packs_export", "mods_status"
    }.ToFrozenSet(StringComparer.Ordinal);

    readonly HostContext context;

    public PacksModule(HostContext context) => this.context = context;

    /// <summary>
    /// Only the calls that change packs are exclusive; listing, export and status run alongside
    /// other requests.
    /// </summary>
    public RpcLock LockFor(string method) => method is "packs_save" or "packs_delete" or "packs_import"
        ? RpcLock.Exclusive : RpcLock.None;

    public Task<object?> DispatchAsync(string method, JsonElement args, RpcCall call)
    {
        if (!Methods.Contains(method)) throw new ArgumentException("Unsupported application request.");
        // Task.Run keeps core work off the calling thread.
        return Task.Run(() => context.Core.ExecuteAsync(method, args));
    }
}
