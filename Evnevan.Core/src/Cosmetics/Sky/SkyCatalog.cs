using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Evnevan.Core.Cosmetics.Sky;

/// <summary>The launcher's built-in skies, encoded lazily.</summary>
public static class SkyCatalog
{
    /// <summary>A chosen setting that names a built-in sky, not a path.</summary>
    public const string Prefix = "builtin:";

    /// <summary>The built-in sky a chosen setting names, or null if it names none.</summary>
    public static string? BuiltInOf(string? value) =>
        value is not null
        && value.StartsWith(Prefix, StringComparison.Ordinal)
        && SkyPainter.Knows(value[Prefix.Length..])
            ? value[Prefix.Length..]
            : null;

    public static bool IsBuiltInValue(string? value) => BuiltInOf(value) is not null;

    /// <summary>
    /// Keys are exact-case ids, matching the ordinal prefix test.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<IReadOnlyList<byte[]>>> Encoded =
        new(StringComparer.Ordinal);

    /// <summary>The six encoded faces, in <see cref="SkyFaces.Names"/> order.</summary>
    public static IReadOnlyList<byte[]> Faces(string id)
    {
        if (!SkyPainter.Knows(id))
            throw new ArgumentException("Unknown sky: " + id);
        // The Lazy makes painting and encoding run once per id even when callers race, and the
        // result stays cached for the life of the process. Unknown ids throw above and never enter
        // the cache.
        return Encoded.GetOrAdd(
            id,
            key => new Lazy<IReadOnlyList<byte[]>>(
                () => SkyFaces.Names.Select(face =>
                        SkyTexture.Encode(SkyPainter.Face(key, face, 1024, 1)))
                    .ToArray())).Value;
    }

    /// <summary>The settings' name for a built-in sky.</summary>
    public static string Label(string id) => id switch
    {
        "night" => "Starry night",
        "sunset" => "Sunset",
        "day" => "Clear day",
        "overcast" => "Overcast",
        "aurora" => "Aurora",
        "nebula" => "Violet nebula",
        "space" => "Deep space",
        "pastel" => "Pastel",
        _ => id,
    };
}
