using System.Text.RegularExpressions;

namespace Evnevan.Core.Games;

/// <summary>
/// The game art kept under <c>public/games</c>: icons and thumbnails, one file each, named after
/// the universe and a short hash of the address they came from.
/// </summary>
public sealed partial class ImageCache
{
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

    /// <summary>Whether a file name is one this cache writes.</summary>
    public static bool IsArtFile(string fileName) => ArtFile().IsMatch(fileName);

    [GeneratedRegex(@"^(?:icon|thumb)-[1-9][0-9]{0,19}-[0-9a-f]{12}\.(?:png|jpg|webp)\z", RegexOptions.CultureInvariant)]
    private static partial Regex ArtFile();
}
