// Stands in for the Discord desktop client's Rich Presence IPC, no more: it listens on one pipe
// name (off Windows .NET makes that a local socket), answers the handshake with READY, and
// records every activity it is sent with SET_ACTIVITY (null when the activity is cleared).
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Evnevan.Stubs;

public sealed class DiscordStandIn : IAsyncDisposable
{
    private readonly string pipeName;
    private readonly CancellationTokenSource stop = new();
    private readonly Channel<JsonNode?> activities = Channel.CreateUnbounded<JsonNode?>();
    private readonly Task listening;

    private DiscordStandIn(string pipeName)
    {
        this.pipeName = pipeName;
        // The first pipe is made here, so a client can connect as soon as Start returns.
        listening = ListenAsync(Pipe());
    }

    /// <summary>Listens on <paramref name="pipeName"/> until disposed, one client at a time.</summary>
    public static DiscordStandIn Start(string pipeName) => new(pipeName);

    /// <summary>The activities in the order they were set.</summary>
    public ChannelReader<JsonNode?> Activities => activities.Reader;

    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        try { await listening; } catch (OperationCanceledException) { }
    }

    private NamedPipeServerStream Pipe()
        => new(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private async Task ListenAsync(NamedPipeServerStream first)
    {
        for (var pipe = first; ; pipe = Pipe())
        {
            await using (pipe)
            {
                await pipe.WaitForConnectionAsync(stop.Token);
                try
                {
                    await ServeAsync(pipe);
                }
                catch (IOException)
                {
                    // The client went away; wait for the next one.
                }
            }
        }
    }

    private async Task ServeAsync(Stream pipe)
    {
        var (opcode, hello) = await ReadAsync(pipe);
        if (opcode != 0 || (int?)hello?["v"] != 1 || hello?["client_id"] is null)
        {
            await WriteAsync(pipe, 2, new JsonObject { ["code"] = 4000, ["message"] = "Invalid client ID" });
            return;
        }
        await WriteAsync(pipe, 1, new JsonObject
        {
            ["cmd"] = "DISPATCH", ["evt"] = "READY",
            ["data"] = new JsonObject { ["v"] = 1, ["user"] = new JsonObject { ["id"] = "1", ["username"] = "stand-in" } },
        });
        while (true)
        {
            (opcode, var frame) = await ReadAsync(pipe);
            if (opcode == 2)
            {
                return;
            }
            if (opcode == 3)
            {
                await WriteAsync(pipe, 4, frame ?? new JsonObject());
            }
            else if ((string?)frame?["cmd"] == "SET_ACTIVITY")
            {
                var activity = frame["args"]?["activity"]?.DeepClone();
                activities.Writer.TryWrite(activity);
                await WriteAsync(pipe, 1, new JsonObject
                {
                    ["cmd"] = "SET_ACTIVITY", ["data"] = activity?.DeepClone(), ["evt"] = null, ["nonce"] = frame["nonce"]?.DeepClone(),
                });
            }
        }
    }

    private async Task<(int Opcode, JsonNode? Body)> ReadAsync(Stream pipe)
    {
        var header = new byte[8];
        await pipe.ReadExactlyAsync(header, stop.Token);
        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
        await pipe.ReadExactlyAsync(body, stop.Token);
        return (BinaryPrimitives.ReadInt32LittleEndian(header), JsonNode.Parse(body));
    }

    private async Task WriteAsync(Stream pipe, int opcode, JsonNode body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        var frame = new byte[8 + bytes.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, opcode);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), bytes.Length);
        bytes.CopyTo(frame, 8);
        await pipe.WriteAsync(frame, stop.Token);
        await pipe.FlushAsync(stop.Token);
    }
}
