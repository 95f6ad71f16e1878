using System.Threading.Tasks;

namespace Evnevan.Desktop.Overlay;

/// <summary>Ties a WebView2 navigation to its own start, so that only the navigation
/// that started on a trusted origin counts and completions of others are ignored.</summary>
internal sealed class NavigationWait
{
    private readonly string source;
    private readonly TaskCompletionSource<bool> done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Null until the first start on a trusted origin, and fixed after that.
    /// </summary>
    private ulong? id;

    public NavigationWait(string source)
    {
        this.source = source;
    }

    internal Task<bool> Done => done.Task;

    /// <summary>The first start on a trusted origin is the one awaited.</summary>
    internal void Starting(string uri, ulong navigationId)
    {
        // Later starts, trusted or not, never replace the first one.
        if (id is null && HostPolicy.IsTrustedOrigin(uri, source))
            id = navigationId;
    }

    internal void Completed(ulong navigationId, bool success)
    {
        // Completions that arrive before that start, or for other ids, are ignored; TrySetResult
        // ignores repeats.
        if (id is not null && navigationId == id.Value)
            done.TrySetResult(success);
    }
}
