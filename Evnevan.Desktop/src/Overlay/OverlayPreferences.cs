using System.Text.Json.Nodes;

namespace Evnevan.Desktop.Overlay;

/// <summary>
/// The overlay part of the saved state: whether it opens by itself on the guide of a game that
/// starts, and whether its shortcuts are held.
/// </summary>
internal sealed record OverlayPreferences(bool OpenWithGame, bool Hotkeys)
{
    /// <summary>What holds before anyone chooses: shortcuts on, nothing opens by itself.</summary>
    internal static readonly OverlayPreferences Default = new(false, true);

    /// <summary>
    /// Reads <c>preferences.overlay</c>: <c>{openWithGame, hotkeys}</c>. Null when the state has no
    /// such section; a missing or non-bool switch keeps its default.
    /// </summary>
    internal static OverlayPreferences? From(JsonNode state)
    {
        if (state["preferences"]?["overlay"] is not JsonObject section) return null;
        static bool Read(JsonNode? node, bool fallback) =>
            node is JsonValue value && value.TryGetValue<bool>(out var on) ? on : fallback;
        return new OverlayPreferences(Read(section["openWithGame"], Default.OpenWithGame),
            Read(section["hotkeys"], Default.Hotkeys));
    }
}
