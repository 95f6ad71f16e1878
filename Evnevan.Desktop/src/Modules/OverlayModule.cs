using System.Collections.Frozen;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using Evnevan.Core.Activity;
using Evnevan.Core.Guides;
using Evnevan.Desktop.Overlay;
using Evnevan.Desktop.Rpc;
using WindowState = System.Windows.WindowState;

namespace Evnevan.Desktop.Modules;

/// <summary>
/// Requests for this module run with no lock, so all work is handed to the one shared controller
/// for this host.
/// </summary>
public sealed class OverlayModule : IRpcModule
{
    const string WrongArguments = "This overlay request has the wrong arguments.";
    const string OnOrOff = "Overlay settings are on or off.";
    const string OpacityRange = "Overlay opacity runs from 30 to 100 percent.";
    const string Sides = "Dock the overlay on the left or the right.";
    const string Unavailable = "The overlay isn't available here.";

    readonly HostContext context;
    public IReadOnlySet<string> Methods { get; } = new[]
    {
        "overlay_open", "overlay_close", "overlay_state",
        "overlay_set", "overlay_dock", "overlay_drag"
    }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Asking for the controller here means its event hooks and startup run when the module is
    /// built, not on the first overlay request.
    /// </summary>
    public OverlayModule(HostContext context)
    {
        this.context = context;
        Controller(context);
    }

    public static OverlayController Controller(HostContext context)
        => context.Shared(ForHost);

    public RpcLock LockFor(string method) => RpcLock.None;

    public async Task<object?> DispatchAsync(string method, JsonElement args, RpcCall call)
    {
        var controller = Controller(context);
        switch (method)
        {
            case "overlay_state": NoArguments(args); return await controller.StateAsync();
            case "overlay_open": return await controller.OpenAsync(GuideToOpen(args));
            case "overlay_close": NoArguments(args); return await controller.CloseAsync();
            case "overlay_set": return await controller.SetAsync(Patch(args));
            case "overlay_dock": return await controller.DockAsync(Side(args));
            case "overlay_drag": NoArguments(args); await controller.BeginDragAsync(); return null;
            default: throw new ArgumentException("Unsupported application request.");
        }
    }

    /// <summary>
    /// Only an empty object passes; null, arrays or any property are rejected.
    /// </summary>
    static void NoArguments(JsonElement args)
    {
        if (args.ValueKind != JsonValueKind.Object || args.EnumerateObject().Any()) throw new ArgumentException(WrongArguments);
    }

    /// <summary>
    /// Rejects any name not in the allowed list and any name given twice, since TryAdd fails on a
    /// repeat. An empty object gives an empty dictionary.
    /// </summary>
    static Dictionary<string, JsonElement> Properties(JsonElement element, params string[] allowed)
    {
        if (element.ValueKind != JsonValueKind.Object) throw new ArgumentException(WrongArguments);
        var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            if (!allowed.Contains(property.Name, StringComparer.Ordinal) || !fields.TryAdd(property.Name, property.Value))
                throw new ArgumentException(WrongArguments);
        }
        return fields;
    }

    /// <summary>
    /// A missing guideId gives null, which opens the overlay without naming a guide. A JSON null is
    /// rejected, not treated as missing.
    /// </summary>
    static string? GuideToOpen(JsonElement args)
    {
        var fields = Properties(args, "guideId");
        if (!fields.TryGetValue("guideId", out var value)) return null;
        if (value.ValueKind != JsonValueKind.String) throw new ArgumentException(WrongArguments);
        return value.GetString();
    }

    static OverlayPatch Patch(JsonElement args)
    {
        var fields = Properties(args, "patch");
        if (!fields.TryGetValue("patch", out var value)) throw new ArgumentException(WrongArguments);
        // In Flag, a missing key gives null so that setting is left as it is; only true or false
        // are accepted.
        var patch = Properties(value, "clickThrough", "guideId", "opacity", "solid", "collapsed");
        bool? Flag(string key) => patch.TryGetValue(key, out var item)
            ? item.ValueKind is JsonValueKind.True or JsonValueKind.False ? item.GetBoolean()
            : throw new ArgumentException(OnOrOff) : default;

        // Opacity is a fraction, not a percentage: 0.5 is 50 percent, and 0.29 or 1.01 is
        // rejected.
        double? opacity = null;
        if (patch.TryGetValue("opacity", out var opacityValue))
        {
            if (opacityValue.ValueKind != JsonValueKind.Number || !opacityValue.TryGetDouble(out var number)
                || number < .30 || number > 1.00) throw new ArgumentException(OpacityRange);
            opacity = number;
        }

        // setGuide tells "leave the guide alone" (key missing) apart from "clear the guide" (key
        // present as null, guide stays null).
        string? guide = null;
        var setGuide = patch.TryGetValue("guideId", out var guideValue);
        if (setGuide && guideValue.ValueKind != JsonValueKind.Null)
        {
            if (guideValue.ValueKind != JsonValueKind.String) throw new ArgumentException("That guide doesn't exist anymore.");
            guide = guideValue.GetString();
        }

        return new OverlayPatch(Flag("clickThrough"), setGuide, guide, opacity, Flag("solid"), Flag("collapsed"));
    }

    static DockSide Side(JsonElement args)
    {
        var fields = Properties(args, "side");
        if (!fields.TryGetValue("side", out var value)) throw new ArgumentException(WrongArguments);
        return value.ValueKind == JsonValueKind.String ? value.GetString() switch
        {
            "left" => DockSide.Left,
            "right" => DockSide.Right,
            _ => throw new ArgumentException(Sides)
        } : throw new ArgumentException(Sides);
    }

    /// <summary>
    /// Without a WPF main window, the controller gets services that find nothing and cannot create
    /// a surface, and has no hotkeys or dispatcher. State is still posted, so the web interface can
    /// show the overlay as unavailable.
    /// </summary>
    static OverlayController ForHost(HostContext context)
    {
        var placementFile = Path.Combine(context.DataRoot, "overlay.json");
        if (context.Window is not Window main) return new OverlayController(new OverlayServices
        {
            CreateSurface = () => throw new InvalidOperationException(Unavailable),
            Displays = () => [],
            FindRoblox = () => null,
            GuideExists = _ => false,
            GuideForUniverse = _ => null,
            ReadPreferences = () => null,
            PlacementFile = placementFile,
            Post = state => context.Events.Post("overlay", state)
        });

        var overlay = new OverlayController(new OverlayServices
        {
            CreateSurface = () => new OverlaySurface(context),
            Displays = OverlayPlacement.SystemDisplays,
            FindRoblox = Evnevan.Desktop.Overlay.RobloxWindowLocator.System.Find,
            GuideExists = id => GuidesModule.Service(context).List().Any(guide => guide.Id == id),
            GuideForUniverse = universe => GuidesModule.Service(context).ForUniverse(universe)?.Id,
            ReadPreferences = () =>
            {
                // Any failure reading saved state counts as "no preferences" instead of breaking
                // the overlay.
                try { return OverlayPreferences.From(context.Core.LoadStateSnapshot()); }
                catch (Exception) { return null; }
            },
            PlacementFile = placementFile,
            Post = state => context.Events.Post("overlay", state),
            CreateHotkeys = pressed => new HotkeyManager(pressed)
        }, main.Dispatcher);

        // Activity changes with no session are ignored; a session counts as live while EndedAt is
        // null.
        ActivityModule.Service(context).Changed += (CurrentActivity activity) =>
        {
            var session = activity.Session;
            if (session is not null) OverlayController.Quietly(overlay.ActivityAsync(
                session.Id, session.UniverseId, session.EndedAt is null));
        };
        GuidesModule.Service(context).Deleted += id => OverlayController.Quietly(overlay.GuideDeletedAsync(id));
        context.StateSaved += () => OverlayController.Quietly(overlay.PreferencesChangedAsync());
        WatchMainWindow(main, overlay);
        context.Lifetime.Register(overlay.Dispose);
        // Startup is not awaited, so building the module does not wait on the overlay.
        OverlayController.Quietly(overlay.StartAsync());
        return overlay;
    }

    /// <summary>
    /// minimized records the last seen state so that only a restore from minimized counts as
    /// opening. A window that becomes visible while minimized does not count. One real opening can
    /// fire more than one of these events.
    /// </summary>
    static void WatchMainWindow(Window main, OverlayController overlay)
    {
        var minimized = main.WindowState == WindowState.Minimized;
        void Opened() => OverlayController.Quietly(overlay.MainWindowOpenedAsync());
        main.IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true && main.WindowState != WindowState.Minimized) Opened();
        };
        main.StateChanged += (_, _) =>
        {
            var nowMinimized = main.WindowState == WindowState.Minimized;
            if (minimized && !nowMinimized && main.IsVisible) Opened();
            minimized = nowMinimized;
        };
        main.Activated += (_, _) => Opened();
    }
}
