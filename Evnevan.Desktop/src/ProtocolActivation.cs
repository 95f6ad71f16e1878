/*
 * Lets one primary process per data root receive roblox and roblox-player links, and requests to
 * show its window, from later launches over a named pipe limited to the current user.
 * ProtocolActivation validates a raw link and derives the pipe name from the data root.
 * ProtocolActivationChannel runs the primary's listener loop and also the sender used by secondary
 * launches. ProtocolActivationInbox wraps a channel and queues received links, which the app
 * drains with TryDequeue. StartPrimary must run once before anything is received, and disposal
 * stops the listener; the two No* classes report nothing and refuse registry writes.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace Evnevan.Desktop;

/// <summary>
/// Lookups report no values, keys or subkeys, and deletes do nothing. Both write methods throw
/// InvalidOperationException, so code given this registry sees no existing protocol registration
/// and cannot create one.
/// </summary>
internal sealed class NoProtocolRegistry : IProtocolRegistry
{
    private const string Refused = "A test run never writes the registry.";

    public string? Read(string path, string name) => null;
    public bool KeyExists(string path) => false;

    public void Write(string path, string name, string value) =>
        throw new InvalidOperationException(Refused);

    public void DeleteValue(string path, string name)
    {
    }

    public void DeleteKeyIfEmpty(string path)
    {
    }

    public IReadOnlyList<string> SubKeyNames(string path) => Array.Empty<string>();

    public IReadOnlyList<RegistryItem> Values(string path) => Array.Empty<RegistryItem>();

    public void WriteItem(string path, RegistryItem item) =>
        throw new InvalidOperationException(Refused);
}

/// <summary>
/// Reports no current handler for any scheme.
/// </summary>
internal sealed class NoProtocolAssociations : IProtocolAssociationReader
{
    public string? CurrentProgId(string scheme) => null;
}

internal static class ProtocolActivation
{
    /// <summary>
    /// At two UTF-16 bytes per code unit, this limit matches the 16,384-byte payload cap in
    /// ReadActivationAsync.
    /// </summary>
    internal const int MaximumUriCodeUnits = 8_192;
    /// <summary>
    /// This message has no colon, so it can never pass TryParseActivation and be mistaken for a
    /// link.
    /// </summary>
    internal const string ShowMessage = "show";

    /// <summary>
    /// Accepts only a single argument that is a roblox: or roblox-player: link with no control
    /// characters, quotes, broken surrogates or percent escapes of control bytes. On failure rawUri
    /// is left empty.
    /// </summary>
    internal static bool TryParseActivation(IReadOnlyList<string>? args, out string rawUri)
    {
        rawUri = string.Empty;
        // The shortest link that can pass is "roblox:x", which is 8 code units long.
        if (args is not { Count: 1 } || args[0] is not { } candidate ||
            candidate.Length is < 8 or > MaximumUriCodeUnits)
        {
            return false;
        }

        // The scheme before the first colon is compared ordinally, ignoring case, so "ROBLOX:..."
        // passes and "roblox-studio:..." fails. A link that ends at the colon is rejected.
        var separator = candidate.IndexOf(':');
        if (separator < 0 || separator == candidate.Length - 1 ||
            (!candidate.AsSpan(0, separator).Equals("roblox", StringComparison.OrdinalIgnoreCase) &&
             !candidate.AsSpan(0, separator).Equals("roblox-player", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        for (var index = 0; index < candidate.Length; index++)
        {
            var unit = candidate[index];
            if (char.IsControl(unit) || unit == '"') return false;
            if (char.IsHighSurrogate(unit))
            {
                // A high surrogate must be followed by a low one, and the pair is skipped
                // together. Any other surrogate rejects the link.
                if (++index >= candidate.Length || !char.IsLowSurrogate(candidate[index])) return false;
                continue;
            }
            if (char.IsLowSurrogate(unit)) return false;
            if (unit != '%') continue;
            // Both digits must exist, so a "%4" at the end of the link fails.
            if (index + 2 >= candidate.Length || !IsHex(candidate[index + 1]) || !IsHex(candidate[index + 2])) return false;
            var escaped = HexValue(candidate[index + 1]) << 4 | HexValue(candidate[index + 2]);
            // "%0a" gives 0<<4|10 = 10 and is rejected, "%7F" gives 127 and is rejected, and "%20"
            // gives 32 and is kept.
            if (escaped <= 31 || escaped == 127) return false;
            // Skips the two digits so they are not scanned again as ordinary characters.
            index += 2;
        }

        rawUri = candidate;
        return true;
    }

    private static bool IsHex(char value) =>
        value is >= '0' and <= '9' or >= 'A' and <= 'F' or >= 'a' and <= 'f';

    /// <summary>
    /// '7' gives 7, and 'c' is upper-cased to 'C' and gives 'C'-'A'+10 = 12. Callers check IsHex
    /// first.
    /// </summary>
    private static int HexValue(char value) => value <= '9'
        ? value - '0'
        : char.ToUpperInvariant(value) - 'A' + 10;

    internal static string PipeNameForDataRoot(string dataRoot)
    {
        // The full path is upper-cased so different spellings of one data root share one pipe,
        // while separate roots get separate primaries. The name is "Evnevan-" plus the first 20 hex
        // digits of the SHA-256.
        var canonical = Path.GetFullPath(dataRoot).ToUpperInvariant();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(canonical));
        return "Evnevan-" + Convert.ToHexString(hash)[..20];
    }
}

internal sealed class ProtocolActivationEventArgs(string rawUri) : EventArgs
{
    internal string RawUri { get; } = rawUri;
}

/// <summary>
/// The wire format is a 4-byte little-endian byte count, then the message in UTF-16LE, answered by
/// a single reply byte.
/// </summary>
internal sealed class ProtocolActivationChannel : IAsyncDisposable
{
    /// <summary>
    /// The same strict encoding is used to write and to read messages, with no byte order mark.
    /// </summary>
    private static readonly UnicodeEncoding StrictUtf16 =
        new(bigEndian: false, byteOrderMark: false, throwOnInvalidBytes: true);
    /// <summary>
    /// Reply bytes. A missing reply or any other byte is read as None by the sender.
    /// </summary>
    private const byte Accepted = 1;
    private const byte LeavingAnswer = 2;
    private const byte UpdatingAnswer = 3;
    private readonly CancellationTokenSource stop = new();
    private readonly object synchronization = new();
    private readonly string pipeName;
    /// <summary>
    /// Bounds a whole send, and each received connection once it is connected. It must be more than
    /// zero and at most 10 seconds, and defaults to 2.
    /// </summary>
    private readonly TimeSpan timeout;
    /// <summary>
    /// Guarded by synchronization so DisposeAsync can close whichever instance the listener is
    /// waiting on.
    /// </summary>
    private NamedPipeServerStream? activeServer;
    private Task? listener;

    internal ProtocolActivationChannel(string dataRoot, TimeSpan? timeout = null)
    {
        pipeName = ProtocolActivation.PipeNameForDataRoot(dataRoot);
        this.timeout = timeout ?? TimeSpan.FromSeconds(2);
        if (this.timeout <= TimeSpan.Zero || this.timeout > TimeSpan.FromSeconds(10))
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }
    }

    internal event EventHandler<ProtocolActivationEventArgs>? PrimaryActivation;
    internal event EventHandler? ShowRequested;

    /// <summary>
    /// Raised after a leaving answer has been flushed to the sender.
    /// </summary>
    internal event EventHandler? Superseded;
    /// <summary>
    /// Consulted for each valid incoming message. A Leaving or Updating result is sent back in
    /// place of handling the message.
    /// </summary>
    internal Func<ActivationAnswer>? QuitAnswer { get; set; }

    /// <summary>
    /// Creates the first server instance inside the lock before the listener starts. A second call
    /// throws, and a call after DisposeAsync throws ObjectDisposedException.
    /// </summary>
    internal void StartPrimary()
    {
        lock (synchronization)
        {
            if (listener is not null) throw new InvalidOperationException("Activation listener is already running.");
            if (stop.IsCancellationRequested) throw new ObjectDisposedException(nameof(ProtocolActivationChannel));
            activeServer = NewServer();
            listener = ListenAsync(activeServer, stop.Token);
        }
    }

    internal async Task<ActivationAnswer> ForwardToPrimaryAsync(
        string rawUri, CancellationToken cancellationToken = default)
    {
        // A link that fails validation returns None without connecting.
        return ProtocolActivation.TryParseActivation([rawUri], out _)
            ? await SendAsync(rawUri, cancellationToken).ConfigureAwait(false)
            : ActivationAnswer.None;
    }

    internal Task<ActivationAnswer> RequestShowAsync(CancellationToken cancellationToken = default) =>
        SendAsync(ProtocolActivation.ShowMessage, cancellationToken);

    /// <summary>
    /// For "show", the payload is 8 bytes and the header is 08 00 00 00. A failed connect, a
    /// timeout, or a pipe closed with no reply (an EndOfStreamException from ReadExactlyAsync) all
    /// give None.
    /// </summary>
    private async Task<ActivationAnswer> SendAsync(string message, CancellationToken cancellationToken)
    {
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(timeout);
            await using var client = new NamedPipeClientStream(
                ".",
                pipeName,
                PipeDirection.InOut,
                PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            await client.ConnectAsync(deadline.Token).ConfigureAwait(false);
            var payload = StrictUtf16.GetBytes(message);
            var header = new byte[sizeof(int)];
            BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
            await client.WriteAsync(header, deadline.Token).ConfigureAwait(false);
            await client.WriteAsync(payload, deadline.Token).ConfigureAwait(false);
            await client.FlushAsync(deadline.Token).ConfigureAwait(false);
            var ack = new byte[1];
            await client.ReadExactlyAsync(ack, deadline.Token).ConfigureAwait(false);
            return ack[0] switch
            {
                Accepted => ActivationAnswer.Accepted,
                LeavingAnswer => ActivationAnswer.Leaving,
                UpdatingAnswer => ActivationAnswer.Updating,
                _ => ActivationAnswer.None,
            };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or OperationCanceledException or ObjectDisposedException)
        {
            return ActivationAnswer.None;
        }
    }

    /// <summary>
    /// A missing delegate, a thrown exception, or any result other than Leaving or Updating gives
    /// None, and then the message is handled normally.
    /// </summary>
    private ActivationAnswer Quitting()
    {
        try
        {
            return QuitAnswer?.Invoke() switch
            {
                ActivationAnswer.Leaving => ActivationAnswer.Leaving,
                ActivationAnswer.Updating => ActivationAnswer.Updating,
                _ => ActivationAnswer.None,
            };
        }
        catch (Exception)
        {
            return ActivationAnswer.None;
        }
    }

    /// <summary>
    /// Serves one connection per server instance. Each pass reads a message, answers it, then
    /// disposes that instance and creates a fresh one, until cancellation or a failure to create
    /// the pipe.
    /// </summary>
    private async Task ListenAsync(NamedPipeServerStream initial, CancellationToken cancellationToken)
    {
        var server = initial;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await server.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                // The deadline starts only after a client connects, so idle waiting is never timed
                // out.
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                deadline.CancelAfter(timeout);
                var rawUri = await ReadActivationAsync(server, deadline.Token).ConfigureAwait(false);
                // An invalid message gets no QuitAnswer check and no reply, so its sender reads
                // None once the pipe closes.
                var quitting = rawUri is null ? ActivationAnswer.None : Quitting();
                if (quitting != ActivationAnswer.None)
                {
                    await server.WriteAsync(
                        new byte[] { quitting == ActivationAnswer.Updating ? UpdatingAnswer : LeavingAnswer },
                        deadline.Token).ConfigureAwait(false);
                    await server.FlushAsync(deadline.Token).ConfigureAwait(false);
                    if (quitting == ActivationAnswer.Leaving)
                    {
                        // Raised only for Leaving, after the reply byte is flushed. Handler
                        // exceptions are swallowed.
                        try { Superseded?.Invoke(this, EventArgs.Empty); }
                        catch (Exception)
                        {
                        }
                    }

                    // Clearing the message keeps a quitting primary from also handling it.
                    rawUri = null;
                }
                // The show message raises the window; any other message is a
                // protocol activation. Without a subscriber nothing is acknowledged.
                Action? handle = rawUri is null
                    ? null
                    : rawUri == ProtocolActivation.ShowMessage
                        ? ShowRequested is { } show
                            ? (() => show(this, EventArgs.Empty))
                            : null
                        : PrimaryActivation is { } activation
                            ? (() => activation(this, new ProtocolActivationEventArgs(rawUri!)))
                            : null;
                if (handle is not null)
                {
                    // The handler runs synchronously on the listener. Accepted is written only if
                    // it returns, so a full inbox makes Enqueue throw and the sender gets None.
                    var accepted = false;
                    try { handle(); accepted = true; }
                    catch (Exception) { /* a throwing handler cannot kill the listener */ }
                    if (accepted)
                    {
                        await server.WriteAsync(new byte[] { Accepted }, deadline.Token).ConfigureAwait(false);
                        await server.FlushAsync(deadline.Token).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException
                or DecoderFallbackException or OperationCanceledException or ObjectDisposedException) { }
            finally
            {
                // Disposing the server also closes the client's end. The field is cleared only if
                // it still refers to this instance.
                server.Dispose();
                lock (synchronization)
                {
                    if (ReferenceEquals(activeServer, server)) activeServer = null;
                }
            }

            if (cancellationToken.IsCancellationRequested) break;
            try
            {
                // An IOException while creating the next instance ends listening for good.
                server = NewServer();
                lock (synchronization) activeServer = server;
            }
            catch (IOException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Returns null for a length outside 2..16,384 or an odd length; 3 bytes, for example, cannot
    /// hold whole UTF-16 units. A short read or invalid UTF-16 throws, and the caller catches it.
    /// </summary>
    private static async Task<string?> ReadActivationAsync(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[sizeof(int)];
        await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
        var payloadLength = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (payloadLength is < 2 or > 16_384 || (payloadLength & 1) != 0) return null;
        var payload = new byte[payloadLength];
        await stream.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
        // Decode strictly; an invalid UTF-16 sequence must never become U+FFFD and round-trip
        // into a different roblox:// target than the browser sent.
        var rawUri = StrictUtf16.GetString(payload);
        // Only the show message or a link that passes the same validation used by the sender gets
        // through.
        return rawUri == ProtocolActivation.ShowMessage
               || ProtocolActivation.TryParseActivation([rawUri], out _)
            ? rawUri
            : null;
    }

    /// <summary>
    /// Allows at most one instance at a time, in byte mode, reachable only by the current user.
    /// </summary>
    private NamedPipeServerStream NewServer() => new(
        pipeName,
        PipeDirection.InOut,
        1,
        PipeTransmissionMode.Byte,
        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

    /// <summary>
    /// Cancels first, then disposes the active server under the lock so a pending
    /// WaitForConnectionAsync ends. The token source is disposed only after the listener finishes,
    /// because linked deadlines still use its token.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        lock (synchronization) activeServer?.Dispose();
        var running = listener;
        if (running is not null)
        {
            try { await running.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        stop.Dispose();
    }
}

/// <summary>
/// Turns links received by the channel into a bounded queue of at most 16, and forwards show and
/// superseded notifications as plain actions.
/// </summary>
internal sealed class ProtocolActivationInbox : IAsyncDisposable
{
    private const int MaximumPending = 16;
    private readonly ConcurrentQueue<string> pending = new();
    private readonly ProtocolActivationChannel channel;
    private int pendingCount;

    internal event Action? Enqueued, ShowRequested, Superseded;

    internal ProtocolActivationInbox(string dataRoot)
    {
        channel = new ProtocolActivationChannel(dataRoot);
        // Exceptions from Enqueue reach the channel's handler catch, so the sender gets no
        // Accepted reply.
        channel.PrimaryActivation += (_, activation) => Enqueue(activation.RawUri);
        channel.ShowRequested += (_, _) => ShowRequested?.Invoke();
        channel.Superseded += (_, _) => Superseded?.Invoke();
    }

    /// <summary>
    /// Write-only, and passed straight to the channel.
    /// </summary>
    internal Func<ActivationAnswer> QuitAnswer
    {
        set => channel.QuitAnswer = value;
    }

    internal void StartPrimary() => channel.StartPrimary();

    internal void Enqueue(string rawUri)
    {
        if (!ProtocolActivation.TryParseActivation([rawUri], out _))
        {
            throw new ArgumentException("The Roblox link is invalid.", nameof(rawUri));
        }

        // Reserving a slot before enqueueing keeps concurrent callers within the bound. The 17th
        // increment sees 17 > 16, undoes itself and throws.
        if (Interlocked.Increment(ref pendingCount) > MaximumPending)
        {
            Interlocked.Decrement(ref pendingCount);
            throw new InvalidOperationException("Too many pending Roblox links.");
        }

        pending.Enqueue(rawUri);
        // The link is already queued, so subscriber exceptions are swallowed rather than reported.
        try { Enqueued?.Invoke(); }
        catch (Exception) { }
    }

    internal bool TryDequeue(out string rawUri)
    {
        if (pending.TryDequeue(out var result))
        {
            // A successful dequeue frees one slot for Enqueue.
            Interlocked.Decrement(ref pendingCount);
            rawUri = result;
            return true;
        }

        rawUri = string.Empty;
        return false;
    }

    /// <summary>
    /// Reads the queue itself, not pendingCount, which can briefly run ahead of the queue during an
    /// Enqueue.
    /// </summary>
    internal bool HasPending => !pending.IsEmpty;

    public ValueTask DisposeAsync() => channel.DisposeAsync();
}
