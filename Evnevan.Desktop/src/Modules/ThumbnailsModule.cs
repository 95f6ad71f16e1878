using System.Collections.Frozen;
using System.IO;
using System.Text.Json;
using Evnevan.Core.Thumbnails;
using Evnevan.Desktop.Rpc;

namespace Evnevan.Desktop.Modules;

/// <summary>
/// Members' own profile and game thumbnails, kept in the public folder. Replacing one is part of
/// Evnevan Pro, as billing says it.
/// </summary>
public sealed class ThumbnailsModule : IRpcModule
{
    private readonly HostContext context;

    public ThumbnailsModule(HostContext context) => this.context = context;

    public IReadOnlySet<string> Methods { get; } = new[]
    {
        "thumbnails_list",
        "thumbnails_set",
        "thumbnails_reset",
    }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>The application-wide store, with the program's encoder.</summary>
    public static ThumbnailStore Store(HostContext context) => context.Shared(c => new ThumbnailStore(
        c.DataRoot, c.PublicRoot, "https://evnevan-cache.example/", new SkiaThumbnailEncoder(),
        cancellation => BillingModule.IsProAsync(c, cancellation)));

    public RpcLock LockFor(string method) => RpcLock.None;

    public async Task<object?> DispatchAsync(string method, JsonElement args, RpcCall call)
    {
        switch (method)
        {
            case "thumbnails_list":
                ThumbnailStore.ListArgs(args);
                return Store(context).List();
            case "thumbnails_set":
                try
                {
                    var (kind, id, bytes) = ThumbnailStore.SetArgs(args);
                    // Decoding and encoding the picture is kept off the calling thread.
                    return await Task.Run(() => Store(context).SetAsync(kind, id, bytes, call.Cancellation));
                }
                catch (InvalidDataException error)
                {
                    // The store's sentence for a picture it cannot take is the page's to show.
                    throw new ArgumentException(error.Message);
                }
            case "thumbnails_reset":
            {
                var (kind, id) = ThumbnailStore.ResetArgs(args);
                return Store(context).Reset(kind, id);
            }
            default:
                throw new ArgumentException("Unsupported application request.");
        }
    }
}
