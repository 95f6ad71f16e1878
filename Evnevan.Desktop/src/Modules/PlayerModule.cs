using System.IO;
using System.Collections.Frozen;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evnevan.Core.ManagedPlayer;
using Evnevan.Desktop.Rpc;

namespace Evnevan.Desktop.Modules;

public sealed class PlayerModule : IRpcModule
{
    /// <summary>
    /// Poll period for the job status while a job is running.
    /// </summary>
    static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(500);
    static readonly JsonElement NoArgs = JsonSerializer.SerializeToElement(new { });
    readonly HostContext context;
    readonly object gate = new();
    /// <summary>
    /// Capped at one, so several start requests before the watcher wakes collapse into a single
    /// pending wake.
    /// </summary>
    readonly SemaphoreSlim wake = new(0, 1);
    Task? watcher;
    string? endedOperationId;
    public IReadOnlySet<string> Methods { get; } = new[]
    {
        "player_status", "player_start_check", "player_start_install", "player_cancel", "player_select", "player_repair"
    }.ToFrozenSet(StringComparer.Ordinal);

    public PlayerModule(HostContext context) => this.context = context;

    public RpcLock LockFor(string method) => RpcLock.None;

    public async Task<object?> DispatchAsync(string method, JsonElement args, RpcCall call)
    {
        if (!Methods.Contains(method)) throw new ArgumentException("Unsupported application request.");
        var result = await Task.Run(() => context.Core.ExecuteAsync(method, args));
        if (method is "player_start_check" or "player_start_install" or "player_repair")
            Watch(call.Cancellation);
        return result;
    }

    /// <summary>
    /// One watcher at a time: a finished or faulted one is replaced here. The CurrentCount check
    /// avoids releasing the semaphore past its limit, which would throw.
    /// </summary>
    void Watch(CancellationToken stop)
    {
        lock (gate)
        {
            if (watcher is null || watcher.IsCompleted)
                watcher = Task.Run(() => WatchAsync(stop));
            if (wake.CurrentCount == 0) wake.Release();
        }
    }

    async Task WatchAsync(CancellationToken stop)
    {
        try
        {
            while (true)
            {
                await wake.WaitAsync(stop);
                while (true)
                {
                    var snapshot = await CurrentJobAsync();
                    // A failed status read is retried after one interval instead of ending the
                    // watch.
                    if (snapshot is null)
                    {
                        await Task.Delay(Interval, stop);
                        continue;
                    }
                    // No job at all: go back to waiting for the next start request.
                    if (snapshot.Value.Node is null) break;
                    var job = snapshot.Value.Node;
                    if (snapshot.Value.Phase is "complete" or "failed" or "cancelled")
                    {
                        // endedOperationId makes sure each finished operation is posted only once,
                        // and a completed one triggers a single play-link recheck, even though
                        // polling sees the same end state again.
                        if (snapshot.Value.OperationId != endedOperationId)
                        {
                            if (snapshot.Value.Phase == "complete")
                                PlayLinksModule.Service(context).Queue(PlayLinksModule.Service(context).Changed);
                            context.Events.Post("player_job", job);
                        }
                        endedOperationId = snapshot.Value.OperationId;
                        break;
                    }
                    context.Events.Post("player_job", job);
                    await Task.Delay(Interval, stop);
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Only these exception types mean "try again later"; any other exception faults the watcher,
    /// which the next start request replaces.
    /// </summary>
    async Task<(JsonNode? Node, string? OperationId, string? Phase)?> CurrentJobAsync()
    {
        try
        {
            var status = await context.Core.ExecuteAsync("player_status", NoArgs) as JsonNode;
            var job = status?["job"];
            return (job, job?["operationId"]?.GetValue<string>(), job?["phase"]?.GetValue<string>());
        }
        catch (Exception exception) when (exception is
            InvalidOperationException or IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
