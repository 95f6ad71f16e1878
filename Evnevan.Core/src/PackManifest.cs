/*
 * Reads and writes the JSON manifest of a pack. Parse strips a UTF-8 BOM, checks the size cap,
 * then walks the document through Shape, which demands exactly the listed fields, and typed
 * readers (Text, Choice, Color, Number, Timestamp, Asset), each throwing InvalidDataException on
 * the first violation. ParseLauncher, ParseBackground, ParseRoblox and ParseSky handle nested
 * sections, choosing a field set by a "kind" string or by whether an optional field is present.
 * ToJson writes the record in a fixed field order, then feeds its own output back through Parse,
 * so a record that would not parse throws instead of producing bytes.
 */
using System.Buffers;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Evnevan.Core.Cosmetics.Sky;

namespace Evnevan.Core;

/// <summary>
/// The typed form of <c>manifest.json</c> — everything inside a <c>.evnevan</c> pack that is data, never code.
/// Hand-validated strictly: unknown fields, wrong types and out-of-range values are refused, not ignored,
/// because the manifest is selected by the user.
/// </summary>
public sealed record PackManifest(
    string Id,
    string Name,
    string Author,
    string Description,
    PackLauncherManifest Launcher,
    PackRobloxManifest Roblox,
    DateTimeOffset UpdatedAt)
{
    /// <summary>
    /// Parse requires both values to match exactly, so raising FormatVersion makes every older
    /// manifest fail with the "different version" message.
    /// </summary>
    public const string FormatName = "evnevan-pack";
    public const int FormatVersion = 2;

    /// <summary>The manifest budget — 64 KB.</summary>
    public const int MaxBytes = 64 * 1024;

    /// <summary>The two files a pack may give the Roblox cursor.</summary>
    public const string CursorArrowFile = "cursor-arrow.png";
    /// <summary>
    /// These two names only work as a pair: ParseRoblox refuses a manifest that names one cursor
    /// file but not the other.
    /// </summary>
    public const string CursorFarFile = "cursor-far.png";

    /// <summary>The pack's replacement for Roblox's death sound.</summary>
    public const string DeathSoundFile = "death.ogg";

    /// <summary>
    /// Returns the record or throws InvalidDataException. The BOM is stripped before the size
    /// check, so its three bytes do not count toward the limit.
    /// </summary>
    public static PackManifest Parse(ReadOnlySpan<byte> json)
    {
        // Notepad's "UTF-8" is BOM-prefixed UTF-8.
        if (json.Length >= 3 && json[0] == 0xEF && json[1] == 0xBB && json[2] == 0xBF)
            json = json[3..];
        // The limit is inclusive: 65,536 bytes passes and 65,537 fails.
        if (json.Length > MaxBytes) throw Invalid("The pack manifest exceeds the 64 KB limit.");

        JsonDocument document;
        try
        {
            // The span is copied to an array because a span cannot be stored in the document.
            // Nesting deeper than 8 levels makes JsonDocument throw, which the catch below reports
            // as invalid JSON.
            document = JsonDocument.Parse(json.ToArray(), new JsonDocumentOptions { MaxDepth = 8 });
        }
        catch (JsonException)
        {
            // A depth violation also lands here, because the reader's exception derives from
            // JsonException.
            throw Invalid("The pack manifest is not valid JSON.");
        }

        // The JsonElements stay valid only while the document is alive, so every value is copied
        // out into strings and doubles before disposal.
        using (document)
        {
            // Shape both refuses unknown keys and requires all nine keys, so author and
            // description must be present even when empty.
            var root = Shape(document.RootElement, "The pack manifest",
                "format", "version", "id", "name", "author", "description", "launcher", "roblox", "updatedAt");

            if (root["format"].ValueKind != JsonValueKind.String || root["format"].GetString() != FormatName)
                throw Invalid("This is not a Evnevan pack manifest.");
            // TryGetInt32 fails for a non-integer such as 2.5 and for numbers outside the Int32
            // range, so those get the version message too.
            if (root["version"].ValueKind != JsonValueKind.Number
                || !root["version"].TryGetInt32(out var version) || version != FormatVersion)
                throw Invalid("This pack was made for a different version of Evnevan.");

            var id = Text(root, "id", 100, "The pack ID");
            // Text already caps the ID at 100 characters; the pattern adds the minimum of one and
            // the allowed characters. \z rather than $ stops a trailing newline from matching.
            if (!Regex.IsMatch(id, @"^[A-Za-z0-9_-]{1,100}\z"))
                throw Invalid("Pack IDs may contain letters, digits, underscores and hyphens only.");
            // The name is capped at 40 characters and must contain at least one non-whitespace
            // character.
            var name = Text(root, "name", 40, "The pack name");
            if (string.IsNullOrWhiteSpace(name)) throw Invalid("The pack name cannot be empty.");

            // Arguments are evaluated left to right, so problems are reported in this order:
            // author, description, launcher, roblox, updatedAt.
            return new PackManifest(
                id, name,
                Text(root, "author", 100, "The pack author"),
                Text(root, "description", 1000, "The pack description"),
                ParseLauncher(root["launcher"]),
                ParseRoblox(root["roblox"]),
                Timestamp(root, "updatedAt"));
        }
    }

    /// <summary>
    /// Choice permits only these exact names, so a manifest can refer to pack files only by one of
    /// these fixed names.
    /// </summary>
    private static readonly string[] FontFiles = ["font.ttf", "font.otf"];
    private static readonly string[] BackgroundFiles = ["background.png", "background.jpg", "background.webp"];
    private static readonly string[] UiFonts = ["inter", "geist", "manrope", "space-grotesk", "system"];
    private static readonly string[] SoundSets = ["off", "soft", "crisp", "arcade"];

    /// <summary>The scene ids a pack may ship.</summary>
    internal static readonly string[] Scenes =
        ["isles", "dawn", "neon", "frost", "verdant", "sakura", "ember", "lagoon", "dunes", "void"];

    /// <summary>Nebula as a pack's launcher body.</summary>
    internal static PackLauncherManifest NebulaLauncher { get; } = new(
        new PackPalette("#A78BFA", "#07070A", 0.30), new PackSceneBackground("isles"), "inter", "off");

    private static PackLauncherManifest ParseLauncher(JsonElement element)
    {
        // The palette and all three of its fields are required; the tint must lie in the range
        // 0–1.
        var o = Shape(element, "The launcher section", "palette", "background", "font", "sounds");
        var palette = Shape(o["palette"], "The palette", "accent", "base", "tint");
        return new PackLauncherManifest(
            new PackPalette(Color(palette, "accent"), Color(palette, "base"), Number(palette, "tint", 0, 1, "The palette tint")),
            ParseBackground(o["background"]),
            Choice(o, "font", UiFonts, "The launcher font"),
            Choice(o, "sounds", SoundSets, "The interface sounds"));
    }

    private static PackBackground ParseBackground(JsonElement element)
    {
        // The kind is read loosely before any Shape call. A non-object, a missing kind or a
        // non-string kind all become null and land in the default case, so a bad background gets
        // the kind message rather than "must be an object".
        var kind = element.ValueKind == JsonValueKind.Object && element.TryGetProperty("kind", out var k)
            && k.ValueKind == JsonValueKind.String ? k.GetString() : null;
        switch (kind)
        {
            case "scene":
            {
                // Whether options is present decides which field set Shape enforces, so options
                // may be absent but nothing else is optional.
                var withOptions = element.TryGetProperty("options", out var options);
                var o = withOptions
                    ? Shape(element, "The scene background", "kind", "scene", "options")
                    : Shape(element, "The scene background", "kind", "scene");
                return new PackSceneBackground(
                    Choice(o, "scene", Scenes, "The scene"),
                    withOptions ? PackSceneOptions.Read(options) : null);
            }
            case "image":
            {
                // All four fields are required; the blur must lie in the range 0–24 and the dim in
                // 0–0.8, both inclusive.
                var o = Shape(element, "The picture background", "kind", "file", "blur", "dim");
                return new PackImageBackground(
                    Choice(o, "file", BackgroundFiles, "The background picture file"),
                    Number(o, "blur", 0, 24, "The background blur"),
                    Number(o, "dim", 0, 0.8, "The background dim"));
            }
            case "solid":
            {
                var o = Shape(element, "The solid background", "kind", "color");
                return new PackSolidBackground(Color(o, "color"));
            }
            default:
                throw Invalid("The background kind must be scene, image or solid.");
        }
    }

    private static PackRobloxManifest ParseRoblox(JsonElement element)
    {
        // Sky is the only optional field in this section; when it is absent the record's sky is
        // null.
        var hasSky = element.ValueKind == JsonValueKind.Object && element.TryGetProperty("sky", out _);
        var o = hasSky
            ? Shape(element, "The Roblox section", "cursorArrow", "cursorFar", "deathSound", "font", "sky")
            : Shape(element, "The Roblox section", "cursorArrow", "cursorFar", "deathSound", "font");
        var arrow = Asset(o, "cursorArrow", CursorArrowFile);
        var far = Asset(o, "cursorFar", CursorFarFile);
        // Both cursors or neither: an arrow file with "cursorFar": null throws here.
        if ((arrow == null) != (far == null))
            throw Invalid("A pack cursor needs both cursor-arrow.png and cursor-far.png.");
        return new PackRobloxManifest(
            arrow, far,
            Asset(o, "deathSound", DeathSoundFile),
            Asset(o, "font", FontFiles),
            hasSky ? ParseSky(o["sky"]) : null);
    }

    private static PackSky? ParseSky(JsonElement element)
    {
        // An explicit null sky is accepted and gives the same result as leaving the field out.
        if (element.ValueKind == JsonValueKind.Null) return null;
        var kind = element.ValueKind == JsonValueKind.Object && element.TryGetProperty("kind", out var k)
            && k.ValueKind == JsonValueKind.String ? k.GetString() : null;
        switch (kind)
        {
            case "builtIn":
            {
                var o = Shape(element, "The sky", "kind", "sky");
                // The allowed sky names come from SkyPainter.Ids rather than from a list in this
                // type.
                return new PackBuiltInSky(Choice(o, "sky", SkyPainter.Ids.ToArray(), "The sky"));
            }
            case "faces":
                // Called only to refuse any field other than kind; its result is not needed.
                Shape(element, "The sky", "kind");
                return new PackFacesSky();
            default:
                throw Invalid("The sky kind must be builtIn or faces.");
        }
    }

    /// <summary>The member must be an object holding exactly these fields — the strictness that keeps unknown <i>kinds</i> from hiding inside.</summary>
    private static Dictionary<string, JsonElement> Shape(JsonElement element, string label, params string[] keys)
    {
        if (element.ValueKind != JsonValueKind.Object) throw Invalid($"{label} must be an object.");
        // Ordinal comparison makes field names case-sensitive, so "Name" counts as an unknown
        // field.
        var properties = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            // An unknown name is untrusted and is clipped to 40 characters. A repeated name has
            // already matched a known key, so it is printed as it is.
            if (!keys.Contains(property.Name)) throw Invalid(label + " contains an unknown field: " + Clip(property.Name) + ".");
            if (!properties.TryAdd(property.Name, property.Value)) throw Invalid(label + " repeats the field " + property.Name + ".");
        }
        // When several fields are missing, the first one in the caller's key order is reported.
        var missing = keys.FirstOrDefault(key => !properties.ContainsKey(key));
        if (missing != null) throw Invalid(label + " is missing " + missing + ".");
        return properties;
    }

    private static string Text(Dictionary<string, JsonElement> o, string key, int max, string label)
    {
        if (o[key].ValueKind != JsonValueKind.String) throw Invalid($"{label} must be text.");
        var text = o[key].GetString()!;
        // Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane
        // uses two of the allowance.
        if (text.Length > max) throw Invalid($"{label} is longer than {max} characters.");
        // Tab, CR and LF are allowed so descriptions can hold line breaks; other control
        // characters, such as NUL, are refused.
        if (text.Any(static c => char.IsControl(c) && c is not ('\n' or '\r' or '\t')))
            throw Invalid($"{label} contains a control character.");
        return text;
    }

    private static string Choice(Dictionary<string, JsonElement> o, string key, string[] values, string label)
    {
        // The ValueKind check short-circuits before GetString, which would throw on a non-string.
        // Matching is case-sensitive, so "Inter" is refused.
        if (o[key].ValueKind != JsonValueKind.String || !values.Contains(o[key].GetString()))
            throw Invalid($"{label} must be one of: {string.Join(", ", values)}.");
        return o[key].GetString()!;
    }

    /// <summary>
    /// Null means the pack ships no such file; any other value must be one of the given names, e.g.
    /// "font.ttf" or "font.otf" for the font.
    /// </summary>
    private static string? Asset(Dictionary<string, JsonElement> o, string key, params string[] names)
        => o[key].ValueKind == JsonValueKind.Null ? null : Choice(o, key, names, "The " + key + " file");

    private static string Color(Dictionary<string, JsonElement> o, string key)
    {
        // Both letter cases are accepted and kept as written; \z refuses a trailing newline.
        if (o[key].ValueKind != JsonValueKind.String || !Regex.IsMatch(o[key].GetString()!, @"^#[0-9A-Fa-f]{6}\z"))
            throw Invalid("The " + key + " color must be #RRGGBB.");
        return o[key].GetString()!;
    }

    private static double Number(Dictionary<string, JsonElement> o, string key, double min, double max, string label)
    {
        // Both bounds are inclusive, and the finiteness test keeps any non-finite result out.
        if (o[key].ValueKind != JsonValueKind.Number || !o[key].TryGetDouble(out var value)
            || !double.IsFinite(value) || value < min || value > max)
            throw Invalid($"{label} must be a number from {min.ToString(System.Globalization.CultureInfo.InvariantCulture)} to {max.ToString(System.Globalization.CultureInfo.InvariantCulture)}.");
        return value;
    }

    /// <summary>RFC 3339 / ISO 8601 with a time offset.</summary>
    private static DateTimeOffset Timestamp(Dictionary<string, JsonElement> o, string key)
    {
        // A non-string becomes an empty string, which fails the pattern and gets the same message.
        var text = o[key].ValueKind == JsonValueKind.String ? o[key].GetString()! : "";
        // The pattern requires a full date, a T, a time and an explicit Z or ±hh:mm offset before
        // TryParse runs, because TryParse alone also accepts looser forms.
        if (!Regex.IsMatch(text, @"^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(?:\.[0-9]{1,7})?(?:Z|[+-][0-9]{2}:[0-9]{2})\z")
            || !DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var value))
            throw Invalid("The pack " + key + " must be an ISO 8601 time with an offset.");
        return value;
    }

    /// <summary>
    /// Used only by ToJson, so that a NaN or infinity in the record fails with the same
    /// InvalidDataException as a bad manifest.
    /// </summary>
    private static double Finite(double value)
    {
        if (!double.IsFinite(value)) throw Invalid("Pack numbers must be finite.");
        return value;
    }

    /// <summary>Shortens untrusted text for an error message.</summary>
    private static string Clip(string text) => text.Length <= 40 ? text : text[..40] + "...";

    /// <summary>
    /// Every failure uses this one exception type, so callers can catch a single type for any bad
    /// pack.
    /// </summary>
    private static InvalidDataException Invalid(string message) => new(message);

    /// <summary>
    /// Deterministic, validated JSON for <c>manifest.json</c>. <see cref="Parse"/> confirms the bytes.
    /// </summary>
    public byte[] ToJson()
    {
        var buffer = new ArrayBufferWriter<byte>();
        // Disposing the writer at the end of this block flushes it; WrittenSpan is read only
        // afterwards, so it holds the complete document.
        using (var w = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            w.WriteString("format", FormatName);
            w.WriteNumber("version", FormatVersion);
            w.WriteString("id", Id);
            w.WriteString("name", Name);
            w.WriteString("author", Author);
            w.WriteString("description", Description);

            w.WriteStartObject("launcher");
            w.WriteStartObject("palette");
            w.WriteString("accent", Launcher.Palette.Accent);
            w.WriteString("base", Launcher.Palette.Base);
            w.WriteNumber("tint", Finite(Launcher.Palette.Tint));
            w.WriteEndObject();
            w.WriteStartObject("background");
            switch (Launcher.Background)
            {
                case PackSceneBackground scene:
                    w.WriteString("kind", "scene");
                    w.WriteString("scene", scene.Scene);
                    // Options that are null or empty are left out, and so are individual null
                    // members, which Parse treats as absent.
                    if (scene.Options is { } options && !options.IsEmpty)
                    {
                        w.WriteStartObject("options");
                        if (options.Time != null) w.WriteString("time", options.Time);
                        if (options.Weather != null) w.WriteString("weather", options.Weather);
                        if (options.Islands != null) w.WriteString("islands", options.Islands);
                        if (options.Motion != null) w.WriteString("motion", options.Motion);
                        if (options.Stars is { } stars) w.WriteBoolean("stars", stars);
                        w.WriteEndObject();
                    }
                    break;
                case PackImageBackground image:
                    w.WriteString("kind", "image");
                    w.WriteString("file", image.File);
                    w.WriteNumber("blur", Finite(image.Blur));
                    w.WriteNumber("dim", Finite(image.Dim));
                    break;
                case PackSolidBackground solid:
                    w.WriteString("kind", "solid");
                    w.WriteString("color", solid.Color);
                    break;
                // Any other PackBackground subtype cannot be written, and Parse would not accept
                // it either.
                default: throw Invalid("The background kind must be scene, image or solid.");
            }
            w.WriteEndObject();
            w.WriteString("font", Launcher.Font);
            w.WriteString("sounds", Launcher.Sounds);
            w.WriteEndObject();

            w.WriteStartObject("roblox");
            // A null value is written as JSON null, which Asset reads back as "no file", so
            // missing assets survive the round trip.
            w.WriteString("cursorArrow", Roblox.CursorArrow);
            w.WriteString("cursorFar", Roblox.CursorFar);
            w.WriteString("deathSound", Roblox.DeathSound);
            w.WriteString("font", Roblox.Font);
            // A sky is written only for the two known kinds. A null sky leaves the field out,
            // which Parse reads back as no sky.
            if (Roblox.Sky is (PackBuiltInSky or PackFacesSky) and { } sky)
            {
                w.WriteStartObject("sky");
                switch (sky)
                {
                    case PackBuiltInSky builtIn:
                        w.WriteString("kind", "builtIn");
                        w.WriteString("sky", builtIn.Sky);
                        break;
                    case PackFacesSky:
                        w.WriteString("kind", "faces");
                        break;
                }
                w.WriteEndObject();
            }
            w.WriteEndObject();

            // The time is converted to UTC and given a Z, so the original offset is not kept.
            // FFFFFFF drops trailing zeros and the dot: half a second past noon becomes
            // "12:00:00.5Z" and whole seconds become "12:00:00Z", both of which Timestamp accepts.
            w.WriteString("updatedAt",
                UpdatedAt.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'",
                    System.Globalization.CultureInfo.InvariantCulture));
            w.WriteEndObject();
        }

        var bytes = buffer.WrittenSpan.ToArray();
        // The result is discarded; the call only checks the bytes, so an invalid record, such as a
        // 41-character name, throws here instead of being returned.
        Parse(bytes);
        return bytes;
    }
}
