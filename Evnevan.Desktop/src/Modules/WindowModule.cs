using System.Collections.Frozen;
using System.Text.Json;
using Evnevan.Desktop.Rpc;
using Evnevan.Desktop.Shell;

namespace Evnevan.Desktop.Modules;

/// <summary>
/// The page draws the window's caption itself; these are the controls it drives the window
/// with.
/// </summary>
public sealed class WindowModule(HostContext context) : IRpcModule
{
    internal const string NoArgumentsMessage = "This desktop action does not accept arguments.";
    internal const string ColorArgumentsMessage = "Send r, g and b as whole numbers from 0 to 255.";

    private readonly HostContext context = context;

    public IReadOnlySet<string> Methods { get; } = new[]
    {
        "window_state", "window_minimize", "window_maximize", "window_close", "window_drag",
        "window_drawn", "window_frame_color", "window_quit_for_update",
    }.ToFrozenSet(StringComparer.Ordinal);

    public RpcLock LockFor(string method) => RpcLock.None;

    public async Task<object?> DispatchAsync(string method, JsonElement args, RpcCall call)
    {
        if (!Methods.Contains(method)) throw new ArgumentException("Unsupported application request.");
        if (method == "window_frame_color")
        {
            var (r, g, b) = Color(args);
            context.Window.SetFrameColor(r, g, b);
            return null;
        }

        if (args.ValueKind != JsonValueKind.Object || args.EnumerateObject().Any())
            throw new ArgumentException(NoArgumentsMessage);
        var window = context.Window;
        switch (method)
        {
            case "window_state": return window.State;
            case "window_minimize": window.Minimize(); break;
            case "window_maximize": window.ToggleMaximize(); break;
            // The page's close button means what the window's own does: to the tray or closed.
            case "window_close": await WindowLifecycle.CloseAsync(context); break;
            case "window_drag": window.BeginDrag(); break;
            case "window_drawn": window.PageDrawn(); break;
            default: window.QuitForUpdate(); break;
        }

        return null;
    }

    /// <summary>Exactly r, g and b, each a whole number from 0 to 255.</summary>
    private static (byte R, byte G, byte B) Color(JsonElement args)
    {
        if (args.ValueKind != JsonValueKind.Object || args.EnumerateObject().Count() != 3
            || !Channel(args, "r", out var r) || !Channel(args, "g", out var g) || !Channel(args, "b", out var b))
            throw new ArgumentException(ColorArgumentsMessage);
        return (r, g, b);
    }

    private static bool Channel(JsonElement args, string name, out byte value)
    {
        value = 0;
        return args.TryGetProperty(name, out var given) && given.ValueKind == JsonValueKind.Number
            && given.TryGetByte(out value);
    }
}
