using System.Threading;

namespace Evnevan.Desktop.Rpc;

/// <summary>
///     Represents an RPC call carrying its source and a cancellation token.
/// </summary>
public sealed record RpcCall(string Source, CancellationToken Cancellation);
