using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Evnevan.Core.Games;

/// <summary>
/// Downloaded Roblox art kept in one folder under the public root and served from there: one
/// file a stem (an icon, a thumbnail, a gallery picture), named after the stem and a short hash
/// of the address it came from. The game art of <c>public/games</c> goes through here.
/// </summary>
public sealed partial class ImageCache(string publicRoot, string folderName, string baseUrl)
{
    private readonly string folder = Path.Combine(publicRoot, folderName);
    private readonly object gate = new();

    /// <summary>Tells the format from the first bytes, or null for anything else.</summary>
    public static ImageFormat? Detect(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length >= 8 && bytes[..8].SequenceEqual((ReadOnlySpan<byte>)[0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]))
        {
            return ImageFormat.Png;
        }
        // JPEG starts with a fixed three bytes: FF D8 FF.
        if (bytes.Length >= 4 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
        {
            return ImageFormat.Jpeg;
        }
        // A RIFF container that says WEBP.
        if (bytes.Length >= 12 && bytes[..4].SequenceEqual("RIFF"u8) && bytes.Slice(8, 4).SequenceEqual("WEBP"u8))
        {
            return ImageFormat.WebP;
        }
        return null;
    }

    /// <summary>Whether a file name is one the game catalog writes.</summary>
    public static bool IsArtFile(string fileName) => ArtFile().IsMatch(fileName);

    /// <summary>The address of the stem's file for this source, when it is already here.</summary>
    public string? Find(string stem, string sourceUrl)
    {
        var name = Name(stem, sourceUrl);
        foreach (var extension in (string[])[".png", ".jpg", ".webp"])
        {
            if (File.Exists(Path.Combine(folder, name + extension)))
            {
                return baseUrl + Path.GetFileName(folder) + "/" + name + extension;
            }
        }
        return null;
    }

    /// <summary>
    /// Writes the picture for the stem, replacing the stem's older file, and returns its address;
    /// null when the bytes are no picture or the folder cannot be used.
    /// </summary>
    public string? Store(string stem, string sourceUrl, byte[] bytes)
    {
        var extension = Detect(bytes) switch
        {
            ImageFormat.Png => ".png",
            ImageFormat.Jpeg => ".jpg",
            ImageFormat.WebP => ".webp",
            _ => null,
        };
        if (extension is null)
        {
            return null;
        }
        var name = Name(stem, sourceUrl) + extension;
        lock (gate)
        {
            try
            {
                // A link cannot redirect the tree: the picture is simply not kept.
                if (!Directory.Exists(publicRoot) || IsLink(publicRoot))
                {
                    return null;
                }
                Directory.CreateDirectory(folder);
                if (IsLink(folder))
                {
                    return null;
                }
                var temporary = Path.Combine(folder, "." + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    File.WriteAllBytes(temporary, bytes);
                    File.Move(temporary, Path.Combine(folder, name), overwrite: true);
                }
                finally
                {
                    File.Delete(temporary);
                }
                foreach (var old in Directory.EnumerateFiles(folder, stem + "-*"))
                {
                    if (Path.GetFileName(old) != name)
                    {
                        File.Delete(old);
                    }
                }
                return baseUrl + Path.GetFileName(folder) + "/" + name;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    private static string Name(string stem, string sourceUrl) =>
        stem + "-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sourceUrl)))[..12];

    private static bool IsLink(string path) => new DirectoryInfo(path).LinkTarget is not null;

    [GeneratedRegex(@"^(?:icon|thumb)-[1-9][0-9]{0,19}-[0-9a-f]{12}\.(?:png|jpg|webp)\z", RegexOptions.CultureInvariant)]
    private static partial Regex ArtFile();
}
