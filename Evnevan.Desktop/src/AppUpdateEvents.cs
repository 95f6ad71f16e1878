using System.Diagnostics;
using Evnevan.Desktop.Rpc;

namespace Evnevan.Desktop;

// Forwards bridge status to the WebView once, whichever bridge won initialization: a
// window that loads before it is ready attaches here afterwards, and on the window that
// already has one this is a no-op.
sealed class AppUpdateEvents
{
    /// <summary>
    /// After ten minutes without a bridge the watch stops. A bridge that appears later is followed
    /// only through a direct Follow call.
    /// </summary>
    private static readonly TimeSpan WatchLimit = TimeSpan.FromMinutes(10);

    private readonly HostContext context;
    private AppUpdateBridge? followed;

    private AppUpdateEvents(HostContext context)
    {
        this.context = context;
        // The watch completes when a bridge is followed, the watch limit passes or the context
        // retires.
        Watching = WatchAsync();
    }

    public static AppUpdateEvents For(HostContext context) =>
        context.Shared(host => new AppUpdateEvents(host));

    // Resolves once the bridge is following, the watch limit elapses or the context retires.
    internal Task Watching { get; }

    public void Follow(AppUpdateBridge bridge)
    {
        // The first bridge wins. Later calls do nothing, so each context posts status from only
        // one bridge.
        if (Interlocked.CompareExchange(ref followed, bridge, null) is not null)
        {
            return;
        }

        var subscription = bridge.Subscribe(status =>
            context.Events.Post("app_update", status));
        // The subscription ends when the context's lifetime ends.
        context.Lifetime.Register(subscription.Dispose);
    }

    // One shared watch instead of a poll per loaded document. It ends at whichever comes first:
    // a bridge (the late path this exists for), the watch limit, or the app retiring.
    private async Task WatchAsync()
    {
        var delay = TimeSpan.FromMilliseconds(50);
        var watching = Stopwatch.StartNew();
        try
        {
            while (Volatile.Read(in followed) is null && watching.Elapsed < WatchLimit)
            {
                if (context.Updates() is { } ready)
                {
                    Follow(ready);
                    return;
                }

                // Retiring the context cancels this delay, and the OperationCanceledException is
                // caught below.
                await Task.Delay(delay, context.Lifetime).ConfigureAwait(false);
                // The delay doubles up to a one-second cap: 50, 100, 200, 400, 800, then 1000 ms.
                delay = TimeSpan.FromMilliseconds(Math.Min(delay.TotalMilliseconds * 2, 1000));
            }
        }
        catch (OperationCanceledException)
        {
            // Retired: stop waiting.
        }
    }
}
