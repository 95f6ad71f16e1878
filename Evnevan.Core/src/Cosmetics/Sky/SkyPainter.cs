using System;
using System.Collections.Generic;
using System.Linq;

namespace Evnevan.Core.Cosmetics.Sky;

/// <summary>
/// Paints the launcher's built-in skies, face by face: a gradient from the ground through the
/// horizon to the zenith, then each sky's sun, stars, clouds or lights over it.
/// </summary>
public static class SkyPainter
{
    /// <summary>The built-in skies, in the order the settings show them.</summary>
    public static IReadOnlyList<string> Ids { get; } =
        ["night", "sunset", "day", "overcast", "aurora", "nebula", "space", "pastel"];

    public static bool Knows(string id) => Ids.Contains(id);

    /// <summary>
    /// One face of a sky, <paramref name="side"/> pixels square; each pixel averages
    /// <paramref name="samples"/> × <paramref name="samples"/> directions.
    /// </summary>
    public static RgbaImage Face(string id, string face, int side, int samples)
    {
        if (!Knows(id))
            throw new ArgumentException("Unknown sky: " + id);
        var index = SkyFaces.Index(face);
        var look = LookOf(id);
        var image = new RgbaImage(side, side);
        var pixels = image.Pixels;
        // Rows are painted side by side: a face is a million pixels.
        System.Threading.Tasks.Parallel.For(0, side, y =>
        {
            for (var x = 0; x < side; x++)
            {
                var sum = default(Vec);
                for (var sy = 0; sy < samples; sy++)
                    for (var sx = 0; sx < samples; sx++)
                        sum += Color(look, SkyFaces.Direction(index,
                            x + ((sx + 0.5) / samples) - 0.5, y + ((sy + 0.5) / samples) - 0.5, side));
                sum *= 1.0 / (samples * samples);
                var at = ((y * side) + x) * 4;
                pixels[at] = Byte(sum.X);
                pixels[at + 1] = Byte(sum.Y);
                pixels[at + 2] = Byte(sum.Z);
                pixels[at + 3] = 255;
            }
        });
        return image;
    }

    /// <summary>What sets one sky apart: its gradient and what lies over it.</summary>
    private sealed record Look(Vec Zenith, Vec Horizon, Vec Ground, Extra Extra,
        Vec Tint = default, double Stars = 0, Vec Sun = default);

    private enum Extra { None, Sun, Clouds, Aurora, Nebula }

    private static Look LookOf(string id) => id switch
    {
        "night" => new(Rgb(0x050816), Rgb(0x1C2550), Rgb(0x05060C), Extra.None, Stars: 0.05),
        "sunset" => new(Rgb(0x1E2A5A), Rgb(0xFF8A4C), Rgb(0x2A1A22), Extra.Sun, Rgb(0xFFB36B),
            Sun: new Vec(0.8, 0.06, 0.6).Normalized()),
        "day" => new(Rgb(0x2D6FD6), Rgb(0xA9D3F5), Rgb(0x6E7F8F), Extra.Sun, Rgb(0xFFF6D8),
            Sun: new Vec(0.3, 0.8, 0.5).Normalized()),
        "overcast" => new(Rgb(0x8A929C), Rgb(0xBFC5CC), Rgb(0x5A6068), Extra.Clouds, Rgb(0xD5D9DE)),
        "aurora" => new(Rgb(0x040A18), Rgb(0x10243A), Rgb(0x04070C), Extra.Aurora, Rgb(0x3BF2A0), 0.04),
        "nebula" => new(Rgb(0x0B0618), Rgb(0x2A1548), Rgb(0x07040E), Extra.Nebula, Rgb(0xA78BFA), 0.05),
        "space" => new(Rgb(0x02030A), Rgb(0x05060F), Rgb(0x02030A), Extra.None, Stars: 0.08),
        _ => new(Rgb(0xB9A7F5), Rgb(0xFFD1DC), Rgb(0xC9E7F2), Extra.Clouds, Rgb(0xFFFFFF)),
    };

    private static Vec Color(Look look, Vec d)
    {
        var up = d.Y;
        var color = up >= 0
            ? Mix(look.Horizon, look.Zenith, Math.Sqrt(up))
            : Mix(look.Horizon, look.Ground, Math.Min(1, -up * 3));
        // Only space has stars below the horizon: its ground is more sky.
        if (look.Stars > 0 && (up > 0 || look.Ground == look.Zenith))
            color += new Vec(1, 1, 1) * Star(d, look.Stars);
        switch (look.Extra)
        {
            case Extra.Sun:
                var toward = Math.Max(0, d.Dot(look.Sun));
                color += look.Tint * ((0.35 * Math.Pow(toward, 6)) + Math.Pow(toward, 600));
                break;
            case Extra.Clouds:
                color = Mix(color, look.Tint, 0.6 * Math.Max(0, Cloud(d)) * (up > 0 ? 1 : 0.3));
                break;
            case Extra.Aurora:
                var band = (up - 0.45 - (0.12 * Math.Sin((d.X * 6) + (1.5 * Math.Sin(d.Z * 4))))) / 0.07;
                color += look.Tint * (0.8 * Math.Exp(-band * band));
                break;
            case Extra.Nebula:
                color += look.Tint * (0.45 * Math.Pow(Math.Max(0, Cloud(d)), 2));
                break;
        }
        return color;
    }

    /// <summary>A star in some cells of a grid laid over the directions, brightest at its center.</summary>
    private static double Star(Vec d, double density)
    {
        const double Cells = 160;
        var (x, y, z) = (d.X * Cells, d.Y * Cells, d.Z * Cells);
        var (cx, cy, cz) = (Math.Floor(x), Math.Floor(y), Math.Floor(z));
        var chance = Hash((long)cx, (long)cy, (long)cz);
        if (chance >= density)
            return 0;
        var off = new Vec(x - cx - 0.5, y - cy - 0.5, z - cz - 0.5).Length;
        return Math.Max(0, 1 - (off * 3)) * (0.5 + (chance / density * 0.5));
    }

    /// <summary>Soft, slowly changing shapes from a few crossed waves, from -1 to 1.</summary>
    private static double Cloud(Vec d) =>
        ((Math.Sin((d.X * 5.1) + (2.1 * Math.Sin(d.Z * 3.3))) * Math.Sin((d.Z * 4.3) + (1.7 * Math.Sin(d.Y * 4.1))))
            + (0.5 * Math.Sin((d.Y * 9.7) + (d.X * 6.1) + (1.3 * Math.Sin(d.Z * 7.9))))) / 1.5;

    private static double Hash(long x, long y, long z)
    {
        var h = unchecked((ulong)((x * 73856093) ^ (y * 19349663) ^ (z * 83492791)));
        h ^= h >> 33;
        h = unchecked(h * 0xff51afd7ed558ccdUL);
        h ^= h >> 33;
        h = unchecked(h * 0xc4ceb9fe1a85ec53UL);
        h ^= h >> 33;
        return (h >> 11) * (1.0 / (1UL << 53));
    }

    private static Vec Mix(Vec a, Vec b, double t) => a + ((b - a) * t);

    private static Vec Rgb(int hex) =>
        new(((hex >> 16) & 0xFF) / 255.0, ((hex >> 8) & 0xFF) / 255.0, (hex & 0xFF) / 255.0);

    private static byte Byte(double value) => (byte)Math.Clamp((int)Math.Round(value * 255), 0, 255);
}
