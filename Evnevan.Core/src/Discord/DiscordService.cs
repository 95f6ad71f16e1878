/*
 * Keeps Discord Rich Presence in step with the latest activity handed to Show. Show stores it
 * under gate and signals wake. A single background loop, started only when a pipe prefix is given,
 * then takes the live session, looks its game up once per session id, and sends SET_ACTIVITY (or a
 * null activity to clear) over a pipe it opens only when needed. The loop records connected and
 * error for Status. Frames on the pipe are a little-endian opcode and length followed by UTF-8
 * JSON; WriteAsync builds them and ReadAsync reads them, answering pings while it waits.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evnevan.Core.Activity;

namespace Evnevan.Core.Discord;

/// <summary>
/// Rich Presence for the game being played, over the desktop client's local IPC pipe
/// (<c>{prefix}0</c> to <c>{prefix}9</c>). One worker does all the talking: it looks the live
/// session's game up, connects and shakes hands when there is something to show, sets the
/// activity, and clears it when the session ends. While a game waits to be shown and Discord is
/// not there, it tries again every <see cref="RetryAfter"/>. Without a pipe prefix nothing is
/// ever opened.
/// </summary>
public sealed class DiscordService : IDisposable
{
    public static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Each of the ten pipe names gets at most this long to accept, so a scan with Discord absent
    /// waits at most about two and a half seconds.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// ReadAsync rejects any frame whose declared length is negative or above 64 KiB before
    /// allocating its body.
    /// </summary>
    private const int MaxFrameBytes = 65536;
    /// <summary>
    /// The opcodes written into and read from the first four bytes of each frame header.
    /// </summary>
    private const int Handshake = 0, Frame = 1, Close = 2, Ping = 3, Pong = 4;

    private readonly string clientId;
    private readonly string? pipePrefix;
    private readonly Func<string?, string?, CancellationToken, Task<PresenceGame?>> lookUp;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// The count starts at zero and Show raises it to at most one. Several Show calls before the
    /// loop wakes therefore cost one pass, and that pass reads the latest wanted.
    /// </summary>
    private readonly SemaphoreSlim wake = new(0);
    private readonly object gate = new();
    /// <summary>
    /// Written by Show and read by the loop, always under gate.
    /// </summary>
    private CurrentActivity? wanted;
    private bool connected;
    private string? error;

    /// <param name="lookUp">The catalog game for a universe id or, failing that, a place id; null for none.</param>
    public DiscordService(string clientId, string? pipePrefix,
        Func<string?, string?, CancellationToken, Task<PresenceGame?>> lookUp)
    {
        this.clientId = clientId;
        this.pipePrefix = pipePrefix;
        this.lookUp = lookUp;
        if (pipePrefix is not null)
        {
            // The loop runs unawaited until lifetime is cancelled by Dispose.
            _ = Task.Run(() => RunAsync(pipePrefix, lifetime.Token));
        }
    }

    public DiscordStatus Status()
    {
        lock (gate)
        {
            // The first flag reports whether a prefix was given at all.
            return new DiscordStatus(pipePrefix is not null, connected, error);
        }
    }

    /// <summary>Shows the game of a live session, or nothing once it has ended. Returns at once.</summary>
    public void Show(CurrentActivity activity)
    {
        lock (gate)
        {
            wanted = activity;
            // Releasing only at zero keeps the count at one at most.
            if (wake.CurrentCount == 0)
            {
                wake.Release();
            }
        }
    }

    /// <summary>
    /// Only cancels; the loop disposes its pipe in its own finally.
    /// </summary>
    public void Dispose() => lifetime.Cancel();

    private async Task RunAsync(string prefix, CancellationToken cancellation)
    {
        NamedPipeClientStream? pipe = null;
        // Loop-local state: the session id whose game was last looked up, that lookup's result,
        // and the key Discord last confirmed.
        string? lookedUpFor = null;
        PresenceGame? game = null;
        string? shown = null;
        try
        {
            while (true)
            {
                // With a game waiting and no pipe, the wait ends after RetryAfter and the pass
                // retries the connection. Otherwise it waits until Show signals. A timeout just
                // returns false, so the pass runs either way.
                await wake.WaitAsync(pipe is null && game is not null ? RetryAfter : Timeout.InfiniteTimeSpan, cancellation);
                Session? session;
                lock (gate)
                {
                    // Only a session with no EndedAt counts; an ended session or no activity gives
                    // null, which leads to clearing.
                    session = wanted?.Session is { EndedAt: null } live ? live : null;
                }
                // The lookup runs once per session id. A null result, including a failed lookup,
                // is not retried until the session changes.
                if (session?.Id != lookedUpFor)
                {
                    lookedUpFor = session?.Id;
                    game = session is null ? null : await LookUpAsync(session, cancellation);
                }
                // The key pairs the session id with the game's string form; null means nothing
                // should be shown.
                var key = game is null ? null : session!.Id + "\n" + game;
                // A pass is skipped when the key is already shown on an open pipe, or when there
                // is nothing to show and nothing was shown. So clearing never opens a pipe on its
                // own, and at start nothing connects until a game appears.
                if (key == shown && (pipe is not null || game is null))
                {
                    continue;
                }
                try
                {
                    // An open pipe is reused; a connection is made only when there is none.
                    pipe ??= await ConnectAsync(prefix, cancellation);
                    await SetActivityAsync(pipe, game is null ? null : Activity(game, session!), cancellation);
                    // shown changes only after Discord has answered the request.
                    shown = key;
                    Report(true, null);
                }
                catch (Exception exception) when (exception is IOException or TimeoutException or InvalidDataException
                    or OperationCanceledException && !cancellation.IsCancellationRequested)
                {
                    // Any of these failures drops the pipe and forgets shown, so the next pass
                    // reconnects and sends again. A cancellation counts here only when it came
                    // from ReadAsync's reply timeout rather than from Dispose.
                    pipe?.Dispose();
                    pipe = null;
                    shown = null;
                    // TimeoutException comes from ConnectAsync when none of the ten pipes
                    // answered.
                    Report(false, exception switch
                    {
                        TimeoutException => "Discord is not running.",
                        OperationCanceledException => "Discord did not answer.",
                        _ => exception.Message,
                    });
                }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        finally
        {
            // Runs on every exit, including cancellation by Dispose.
            pipe?.Dispose();
        }
    }

    private async Task<PresenceGame?> LookUpAsync(Session session, CancellationToken cancellation)
    {
        try
        {
            // Any failure other than shutdown is treated as no game.
            return await lookUp(session.UniverseId, session.PlaceId, cancellation);
        }
        catch (Exception) when (!cancellation.IsCancellationRequested)
        {
            return null;
        }
    }

    private void Report(bool isConnected, string? problem)
    {
        lock (gate)
        {
            connected = isConnected;
            error = problem;
        }
    }

    /// <summary>The first pipe that answers, after the handshake and the client's READY.</summary>
    private async Task<NamedPipeClientStream> ConnectAsync(string prefix, CancellationToken cancellation)
    {
        // Names are tried in order, prefix plus 0 through prefix plus 9.
        for (var index = 0; index < 10; index++)
        {
            NamedPipeClientStream pipe = new(".", prefix + index, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await pipe.ConnectAsync(ConnectTimeout, cancellation);
            }
            catch (Exception exception) when (exception is TimeoutException or IOException)
            {
                // A pipe that cannot be reached is skipped for the next index.
                pipe.Dispose();
                continue;
            }
            try
            {
                await WriteAsync(pipe, Handshake, new JsonObject { ["v"] = 1, ["client_id"] = clientId }, cancellation);
                // After a pipe accepts, a failed handshake or missing READY is rethrown rather
                // than trying the next index.
                await ReadAsync(pipe, frame => Text(frame["evt"]) == "READY", cancellation);
                return pipe;
            }
            catch
            {
                pipe.Dispose();
                throw;
            }
        }
        throw new TimeoutException();
    }

    /// <summary>Sets (or with null clears) the activity and waits for the answer to that request.</summary>
    private async Task SetActivityAsync(NamedPipeClientStream pipe, JsonObject? activity, CancellationToken cancellation)
    {
        // A random nonce ties the reply to this request; ReadAsync skips other frames until the
        // matching one arrives.
        var nonce = Guid.NewGuid().ToString("N");
        await WriteAsync(pipe, Frame, new JsonObject
        {
            ["cmd"] = "SET_ACTIVITY",
            ["args"] = new JsonObject { ["pid"] = Environment.ProcessId, ["activity"] = activity },
            ["nonce"] = nonce,
        }, cancellation);
        var answer = await ReadAsync(pipe, frame => Text(frame["nonce"]) == nonce, cancellation);
        // An ERROR reply becomes InvalidDataException, which RunAsync treats like a broken
        // connection and drops the pipe.
        if (Text(answer["evt"]) == "ERROR")
        {
            throw new InvalidDataException("Discord refused the activity: " + answer["data"]?["message"]);
        }
    }

    /// <summary>The card: the game's name and creator, the session's start, the icon and a Play button.</summary>
    private static JsonObject Activity(PresenceGame game, Session session)
    {
        // A name shorter than two characters gets two spaces appended, so "A" becomes "A  ". Every
        // name is then cut to 128 characters.
        var name = Clip(game.Name.Length < 2 ? game.Name + "  " : game.Name);
        JsonObject activity = new()
        {
            ["details"] = name,
            ["assets"] = new JsonObject { ["large_image"] = game.IconUrl, ["large_text"] = name },
            ["buttons"] = new JsonArray(new JsonObject
            {
                ["label"] = "Play",
                ["url"] = "https://www.roblox.com/games/" + game.RootPlaceId,
            }),
        };
        // state is set only when the creator is a non-empty string.
        if (game.Creator is { Length: > 0 } creator)
        {
            activity["state"] = Clip("by " + creator);
        }
        // A stamp without an offset is read as UTC. An unparsable StartedAt simply leaves
        // timestamps out.
        if (DateTimeOffset.TryParse(session.StartedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var started))
        {
            activity["timestamps"] = new JsonObject { ["start"] = started.ToUnixTimeSeconds() };
        }
        return activity;
    }

    /// <summary>
    /// Answers null for anything that is not a JSON string value, including a missing property.
    /// </summary>
    private static string? Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>
    /// Counts UTF-16 characters, so a 200-character text keeps its first 128.
    /// </summary>
    private static string Clip(string text) => text.Length <= 128 ? text : text[..128];

    private static async Task WriteAsync(Stream pipe, int opcode, JsonNode payload, CancellationToken cancellation)
    {
        var body = Encoding.UTF8.GetBytes(payload.ToJsonString());
        // Frame layout is opcode in bytes 0 to 3, body length in bytes 4 to 7, then the body: a
        // 20-byte body gives a 28-byte frame with 20 written at offset 4.
        var frame = new byte[8 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, opcode);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), body.Length);
        body.CopyTo(frame, 8);
        await pipe.WriteAsync(frame, cancellation);
        await pipe.FlushAsync(cancellation);
    }

    /// <summary>
    /// Reads frames until one matches, answering pings on the way. A closing frame, a frame too
    /// large or not JSON, or no match within the reply timeout ends the connection.
    /// </summary>
    private static async Task<JsonNode> ReadAsync(Stream pipe, Func<JsonNode, bool> matches, CancellationToken cancellation)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // One deadline covers the whole wait, skipped frames included, not each frame separately.
        deadline.CancelAfter(ReplyTimeout);
        var header = new byte[8];
        while (true)
        {
            await pipe.ReadExactlyAsync(header, deadline.Token);
            var opcode = BinaryPrimitives.ReadInt32LittleEndian(header);
            var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
            if (length is < 0 or > MaxFrameBytes)
            {
                throw new InvalidDataException("Discord sent a frame Evnevan could not read.");
            }
            var body = new byte[length];
            await pipe.ReadExactlyAsync(body, deadline.Token);
            JsonNode? frame;
            try
            {
                // The JSON literal null parses to a null node, which is why frame is nullable
                // below.
                frame = JsonNode.Parse(body);
            }
            catch (JsonException)
            {
                throw new InvalidDataException("Discord sent a frame Evnevan could not read.");
            }
            switch (opcode)
            {
                case Close:
                    throw new IOException("Discord closed the connection: " + frame?["message"]);
                case Ping:
                    // The pong echoes the ping's payload, or an empty object when it was null.
                    await WriteAsync(pipe, Pong, frame ?? new JsonObject(), deadline.Token);
                    break;
                // Frames that do not match, and any other opcode, are ignored and reading
                // continues.
                case Frame when frame is not null && matches(frame):
                    return frame;
            }
        }
    }
}
