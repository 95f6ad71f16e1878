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
        if (method == "packs_export") return ExportAsync(args);
        // Task.Run keeps core work off the calling thread.
        return Task.Run(() => context.Core.ExecuteAsync(method, args));
    }

    /// <summary>
    /// The window asks where the pack file goes, then the core writes it there. A dialog closed
    /// without a choice exports nothing.
    /// </summary>
    async Task<object?> ExportAsync(JsonElement args)
    {
        var id = args.ValueKind == JsonValueKind.Object && args.TryGetProperty("id", out var given)
            && given.ValueKind == JsonValueKind.String ? given.GetString() : null;
        if (string.IsNullOrEmpty(id)) throw new ArgumentException("Choose a pack to export.");
        var path = await context.Window.ChooseSavePathAsync(id + ".evnevan", "Evnevan pack");
        if (path is null) return null;
        var chosen = JsonSerializer.SerializeToElement(new { id, path });
        return await Task.Run(() => context.Core.ExecuteAsync("packs_export", chosen));
    }
}
