using System.Collections.Generic;
using System.Linq;

namespace Evnevan.Core.Cosmetics.Sky;

/// <summary>
/// The six faces of a skybox, and where on a sphere each face's pixels go.
/// </summary>
public static class SkyFaces
{
    public const string Folder = "PlatformContent/pc/textures/sky";

    /// <summary>The six files Roblox wraps around the camera.</summary>
    public static IReadOnlyList<string> Names { get; } = ["bk", "dn", "ft", "lf", "rt", "up"];

    /// <summary>The path Roblox's client has for a face.</summary>
    public static string Target(string face) => Folder + "/sky512_" + face + ".tex";

    /// <summary>A face's file name inside an unpacked Evnevan pack.</summary>
    public static string PackFile(string face) => "sky-" + face + ".dds";

    /// <summary>The six client paths, in <see cref="Names"/> order.</summary>
    public static IReadOnlyList<string> Targets { get; } = Names.Select(Target).ToArray();

    /// <summary>The six file names a pack carries, in <see cref="Names"/> order.</summary>
    public static IReadOnlyList<string> PackFiles { get; } = Names.Select(PackFile).ToArray();

    /// <summary>
    /// The match is exact and case-sensitive against the six paths, such as
    /// "PlatformContent/pc/textures/sky/sky512_up.tex".
    /// </summary>
    public static bool IsTarget(string path) => Targets.Contains(path);
    public static bool IsPackFile(string name) => PackFiles.Contains(name);

    /// <summary>Find a face in <see cref="Names"/>, or throw.</summary>
    public static int Index(string face)
    {
        for (var i = 0; i < Names.Count; i++)
            if (Names[i] == face) return i;
        throw new System.ArgumentException("Unknown sky face: " + face);
    }

    /// <summary>The outward direction of the pixel at (<paramref name="x"/>, <paramref name="y"/>) on a face, unit length.</summary>
    public static Vec Direction(int face, double x, double y, int side)
    {
        // face is an index into Names, and Axes is in the same order.
        var (normal, alongX, alongY) = Axes[face];
        // Pixel centres map into (-1, 1). With side 4, x = 0 gives -0.75 and x = 3 gives 0.75.
        var u = 2.0 * (x + 0.5) / side - 1.0;
        var v = 2.0 * (y + 0.5) / side - 1.0;
        // The normal is unit length and the other two axes are perpendicular to it, so this sum is
        // never zero.
        return (normal + (alongX * u) + (alongY * v)).Normalized();
    }

    /// <summary>
    /// Each entry holds a face's normal and the directions its x and y run, in Names order.
    /// Reordering either list mismatches the faces.
    /// </summary>
    private static readonly (Vec Normal, Vec AlongX, Vec AlongY)[] Axes =
    [
        (new Vec(0, 0, 1), new Vec(-1, 0, 0), new Vec(0, -1, 0)),   // bk
        (new Vec(0, -1, 0), new Vec(0, 0, -1), new Vec(1, 0, 0)),   // dn
        (new Vec(0, 0, -1), new Vec(1, 0, 0), new Vec(0, -1, 0)),   // ft
        (new Vec(1, 0, 0), new Vec(0, 0, 1), new Vec(0, -1, 0)),    // lf
        (new Vec(-1, 0, 0), new Vec(0, 0, -1), new Vec(0, -1, 0)),  // rt
        (new Vec(0, 1, 0), new Vec(0, 0, -1), new Vec(-1, 0, 0)),   // up
    ];
}
