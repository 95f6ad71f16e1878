using System.Text.Json.Nodes;

namespace Evnevan.Desktop.Watermark;

/// <summary>
/// The watermark part of the saved state: whether the badge shows over Roblox, and which stat
/// lines it carries.
/// </summary>
internal sealed record WatermarkPreferences(bool Enabled, WatermarkPreferences.LineChoices Lines)
{
    internal sealed record LineChoices(bool Ping, bool Fps);

    /// <summary>
    /// Reads <c>preferences.watermark</c>: <c>{enabled, lines: {ping, fps}}</c>. Null when the
    /// state has no such section; a missing or non-bool switch reads as off.
    /// </summary>
    internal static WatermarkPreferences? From(JsonNode state)
    {
        if (state["preferences"]?["watermark"] is not JsonObject section) return null;
        static bool On(JsonNode? node) => node is JsonValue value && value.TryGetValue<bool>(out var on) && on;
        return new WatermarkPreferences(On(section["enabled"]),
            new LineChoices(On(section["lines"]?["ping"]), On(section["lines"]?["fps"])));
    }
}
