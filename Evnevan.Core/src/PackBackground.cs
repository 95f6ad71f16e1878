using System.IO;
using System.Text.Json;

namespace Evnevan.Core;

/// <summary>
/// How a pack's companion window is filled: a live scene, an image (with
/// blur and dim), or a solid color.
/// </summary>
public abstract record PackBackground;

/// <summary>
/// A bundled live scene shown in the companion window.
/// </summary>
/// <param name="Scene">The scene's name.</param>
/// <param name="Options">Overrides for the individual elements, or
/// null for each element's own choice.</param>
public sealed record PackSceneBackground(string Scene, PackSceneOptions? Options = null)
    : PackBackground;

/// <summary>
/// Overrides for a bundled scene's individual elements. Null in each field
/// keeps the element's own choice; only recognized values are accepted.
/// </summary>
public sealed record PackSceneOptions(
    string? Time = null,
    string? Weather = null,
    string? Islands = null,
    string? Motion = null,
    bool? Stars = null)
{
    /// <summary>The accepted time-of-day values.</summary>
    public static readonly string[] Times = ["auto", "day", "dusk", "night"];

    /// <summary>The accepted weather values.</summary>
    public static readonly string[] Weathers =
        ["none", "snow", "rain", "petals", "fireflies", "embers"];

    /// <summary>The accepted island counts.</summary>
    public static readonly string[] IslandCounts = ["few", "some", "many"];

    /// <summary>The accepted motion values.</summary>
    public static readonly string[] Motions = ["calm", "lively"];

    /// <summary>
    /// Must list every field read below; anything missing here is rejected as unknown before its
    /// own check runs.
    /// </summary>
    private static readonly string[] Keys = ["time", "weather", "islands", "motion", "stars"];

    /// <summary>Every option left at its own choice?</summary>
    public bool IsEmpty =>
        Time is null && Weather is null && Islands is null && Motion is null && Stars is null;

    /// <summary>
    /// Reads options from a manifest element, or null when the element is
    /// null or sets no option.
    /// </summary>
    /// <exception cref="InvalidDataException">The element isn't an object, a
    /// field isn't recognized or is repeated, or a value isn't one of the
    /// recognized ones.</exception>
    public static PackSceneOptions? Read(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        // A default element (kind Undefined) also throws here rather than returning null.
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("The scene options must be an object.");
        }
        HashSet<string> seen = new(StringComparer.Ordinal);

        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (!Keys.Contains(property.Name))
            {
                // A long name is cut for the message: a 100-character name shows its first 40
                // characters plus "...".
                throw new InvalidDataException(
                    $"The scene options contain an unknown field: "
                    + $"{(property.Name.Length <= 40 ? property.Name : property.Name[..40] + "...")}.");
            }
            // The loop rejects repeats before the lookups below run, since TryGetProperty alone
            // cannot reveal that a field appears twice.
            if (!seen.Add(property.Name))
            {
                throw new InvalidDataException(
                    $"The scene options repeat the field {property.Name}.");
            }
        }
        bool? stars = null;

        if (element.TryGetProperty("stars", out JsonElement star)
            && star.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            stars = star.GetBoolean();
        }
        else if (element.TryGetProperty("stars", out _))
        {
            throw new InvalidDataException("The scene stars must be true or false.");
        }
        PackSceneOptions options = new(
            Read(element, "time", Times),
            Read(element, "weather", Weathers),
            Read(element, "islands", IslandCounts),
            Read(element, "motion", Motions),
            stars);

        // Any present field yields a non-null value, so only {} ends up empty and returns null.
        return options.IsEmpty ? null : options;
    }

    private static string? Read(JsonElement element, string key, string[] values)
    {
        if (!element.TryGetProperty(key, out JsonElement field))
        {
            return null;
        }
        // Explicit JSON null is rejected here, not read as unset. Matching is ordinal and
        // case-sensitive, so "Day" fails. GetString runs only after the kind check confirms a
        // string.
        if (field.ValueKind != JsonValueKind.String || !values.Contains(field.GetString()))
        {
            throw new InvalidDataException(
                $"The scene {key} must be one of: {string.Join(", ", values)}.");
        }
        return field.GetString();
    }
}

/// <summary>An image shown with blur and dim.</summary>
public sealed record PackImageBackground(string File, double Blur, double Dim)
    : PackBackground;

/// <summary>A solid color.</summary>
public sealed record PackSolidBackground(string Color) : PackBackground;
