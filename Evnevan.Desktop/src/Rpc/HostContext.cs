/*
 * Holds the services, paths and flags that one desktop host hands to its RPC code; these are fixed
 * at construction. Only a few pieces of state change later, each in a thread-safe way. The router
 * can be assigned just once, and reading it before then throws. The quitting flag uses volatile
 * reads and writes, and per-type shared objects are built lazily and cached.
 */
using System.Collections.Concurrent;
using Microsoft.Web.WebView2.Core;
using Evnevan.Core;
using Evnevan.Desktop.Shell;

namespace Evnevan.Desktop.Rpc;

public sealed class HostContext
{
    public required CoreService Core { get; init; }
    public required EventHub Events { get; init; }
    public required string DataRoot { get; init; }
    public required string PublicRoot { get; init; }
    public required ServiceConfig Services { get; init; }
    public required IMainWindowHost Window { get; init; }
    public required bool FixtureMode { get; init; }
    public required Func<AppUpdateBridge> Updates { get; init; }
    public required CancellationToken Lifetime { get; init; }

    public RpcRouter Router
    {
        get => Volatile.Read(ref router) ?? throw new InvalidOperationException("The router is not built yet.");
        internal set
        {
            ArgumentNullException.ThrowIfNull(value);
            // CompareExchange stores the value only while the field is still null, so a second
            // assignment throws even when two threads race.
            if (Interlocked.CompareExchange(ref router, value, null) is not null)
            {
                throw new InvalidOperationException("The router is already set.");
            }
        }
    }

    public bool Quitting
    {
        get => Volatile.Read(ref quitting) == 1;
        internal set => Volatile.Write(ref quitting, value ? 1 : 0);
    }

    /// <summary>Raised when the state was saved.</summary>
    public event Action? StateSaved;

    internal void RaiseStateSaved() => StateSaved?.Invoke();

    /// <summary>
    /// One instance per type for this host, created on first use.
    /// </summary>
    public T Shared<T>(Func<HostContext, T> create) where T : class =>
        (T)shared.GetOrAdd(typeof(T), _ => new Lazy<object>(() => create(this))).Value;

    /// <summary>
    /// Wrapping each value in Lazy makes create run at most once per type, even if GetOrAdd invokes
    /// its factory on two threads; a create that throws leaves that exception cached for the type.
    /// </summary>
    private readonly ConcurrentDictionary<Type, Lazy<object>> shared = new();

    /// <summary>One host step at a time.</summary>
    public SemaphoreSlim HostLock { get; } = new(1, 1);

    /// <summary>The WebView2 environment.</summary>
    public Task<CoreWebView2Environment> WebViewEnvironment { get; init; } =
        new TaskCompletionSource<CoreWebView2Environment>().Task;

    private RpcRouter? router;
    private int quitting;
}
