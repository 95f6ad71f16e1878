using System.Buffers.Binary;
using Evnevan.Core.Cosmetics.Sky;

namespace Evnevan.Core.Cosmetics;

/// <summary>
/// Checks the picture and sound files a pack may carry before they are
/// written into it.
///
/// Sizes in bytes cap a pack's files; pixels cap the cursor pictures.
/// </summary>
public static class PackAssets
{
    /// <summary>The cursor is a cursor, not a banner.</summary>
    public const int MaxCursorBytes = 1 << 20;

    /// <summary>A background is one full screen picture.</summary>
    public const int MaxBackgroundBytes = 8 << 20;

    /// <summary>A death sound is a few seconds of OGG.</summary>
    public const int MaxDeathSoundBytes = 1 << 20;

    /// <summary>The most a font file may weigh.</summary>
    public const int MaxFontBytes = 10 << 20;

    /// <summary>
    /// A cursor must be between 16 and 512 pixels a side.
    /// </summary>
    public const int MinCursorPixels = 16;
    /// <summary>
    /// Cursor checks this bound, and MinCursorPixels, as inclusive.
    /// </summary>
    public const int MaxCursorPixels = 512;

    /// <summary>A sky face is one square picture.</summary>
    public const int MaxSkyPictureBytes = 4 << 20;

    /// <summary>
    /// Checks and reads one sky face: a square PNG, 512 or 1024 a side.
    /// </summary>
    /// <exception cref="InvalidDataException"/>
    public static RgbaImage SkyPicture(ReadOnlySpan<byte> png)
    {
        // The byte cap is checked first, so oversized data is never parsed.
        if (png.Length > MaxSkyPictureBytes)
        {
            throw Invalid("A sky face is larger than 4 MB.");
        }

        if (!Png.Looks(png))
        {
            throw Invalid("Each sky face must be a PNG picture.");
        }

        var (width, height) = Png.Size(png);
        // The allowed sides come from SkyTexture.Sides. The size is read from the header before
        // decoding, so Decode never runs on a picture of the wrong shape.
        if (width != height || !SkyTexture.Sides.Contains(width))
        {
            throw Invalid($"Each sky face must be square, 512 or 1024 pixels a side. This one is {width} x {height}.");
        }

        return Png.Decode(png);
    }

    /// <summary>Checks a cursor PNG: a square 16 to 512 pixels in range.</summary>
    /// <exception cref="InvalidDataException"/>
    public static void Cursor(ReadOnlySpan<byte> png)
    {
        if (png.Length > MaxCursorBytes)
        {
            throw Invalid("The cursor image is larger than 1 MB.");
        }

        if (!IsPng(png))
        {
            throw Invalid("The cursor must be a PNG image.");
        }

        // IsPng has made sure there are at least 33 bytes and that IHDR is the first chunk, so its
        // width (offset 16) and height (offset 20) can be read without a bounds check.
        var width = BinaryPrimitives.ReadUInt32BigEndian(png[16..]);
        var height = BinaryPrimitives.ReadUInt32BigEndian(png[20..]);
        // Both bounds are inclusive: 16 x 16 and 512 x 512 pass, 15 x 15 and 513 x 513 fail.
        if (width != height || width is < MinCursorPixels or > MaxCursorPixels)
        {
            throw Invalid("The cursor must be square, from 16 to 512 pixels. 64 x 64 with the tip in the center works best.");
        }
    }

    /// <summary>
    /// Checks a background picture, whichever of PNG, JPEG and WebP it is,
    /// and returns the name the file would carry.
    /// </summary>
    /// <exception cref="InvalidDataException"/>
    public static string Background(ReadOnlySpan<byte> image)
    {
        if (image.Length > MaxBackgroundBytes)
        {
            throw Invalid("The background picture is larger than 8 MB.");
        }

        // The PNG, JPEG and WebP signatures differ in their first bytes, so the order of these
        // tests does not change the result.
        if (IsPng(image))
        {
            return "background.png";
        }

        // JPEG starts with a fixed three bytes: FF D8 FF.
        if (image.Length >= 4 && image[0] == 0xFF && image[1] == 0xD8 && image[2] == 0xFF)
        {
            return "background.jpg";
        }

        // A RIFF container that says WEBP.
        if (image.Length >= 12 && image[..4].SequenceEqual("RIFF"u8) && image.Slice(8, 4).SequenceEqual("WEBP"u8))
        {
            return "background.webp";
        }

        throw Invalid("The background must be a PNG, JPEG or WebP picture.");
    }

    /// <summary>
    /// Checks a death sound is an OGG.
    /// </summary>
    /// <exception cref="InvalidDataException"/>
    public static void DeathSound(ReadOnlySpan<byte> ogg)
    {
        if (ogg.Length > MaxDeathSoundBytes)
        {
            throw Invalid("The death sound is larger than 1 MB.");
        }

        // A whole page header: OggS, then stream structure version 0.
        if (ogg.Length < 27 || !ogg[..4].SequenceEqual("OggS"u8) || ogg[4] != 0)
        {
            throw Invalid("The death sound must be an OGG file.");
        }
    }

    /// <summary>
    /// Checks a font is a TTF or OTF, and returns the name it would carry.
    /// The tags are the sfnt versions: 0x00010000 TrueType or the 'OTTO'
    /// tag for CFF outlines.
    /// </summary>
    /// <exception cref="InvalidDataException"/>
    public static string Font(ReadOnlySpan<byte> font)
    {
        if (font.Length > MaxFontBytes)
        {
            throw Invalid("The font is larger than 10 MB.");
        }

        // Twelve bytes is the size of the sfnt offset table that follows the version tag.
        if (font.Length >= 12 && font[0] == 0x00 && font[1] == 0x01 && font[2] == 0x00 && font[3] == 0x00)
        {
            return "font.ttf";
        }

        if (font.Length >= 12 && font[..4].SequenceEqual("OTTO"u8))
        {
            return "font.otf";
        }

        throw Invalid("The font must be a TTF or OTF file.");
    }

    /// <summary>
    /// Checks a file already inside a pack, whichever kind it is, against the
    /// same rules its maker is held to.
    /// </summary>
    /// <exception cref="InvalidDataException"/>
    public static void Check(string fileName, ReadOnlySpan<byte> bytes)
    {
        // Names are matched exactly and case-sensitively. Any other name is rejected unless
        // SkyFaces accepts it.
        switch (fileName)
        {
            case "cursor-arrow.png":
            case "cursor-far.png":
                Cursor(bytes);
                break;

            case "death.ogg":
                DeathSound(bytes);
                break;

            case "font.ttf":
            case "font.otf":
                // Font names the file by its content, so a TrueType file stored as font.otf is
                // rejected, as is the reverse.
                if (Font(bytes) != fileName)
                {
                    throw Invalid("The font's type does not match its file name.");
                }

                break;

            case "background.png":
            case "background.jpg":
            case "background.webp":
                // As with the font, the file's name must agree with what its bytes say it is.
                if (Background(bytes) != fileName)
                {
                    throw Invalid("The background picture's type does not match its file name.");
                }

                break;

            default:
                // A sky face inside a pack is checked by SkyTexture, not by SkyPicture.
                if (SkyFaces.IsPackFile(fileName))
                {
                    SkyTexture.Check(bytes);
                    break;
                }

                throw Invalid($"Packs hold only their manifest, cursor, death sound, font, background and sky files.");
        }
    }

    /// <summary>
    /// The size cap for a kind of pack file, so a caller can stop reading a
    /// file once it knows the file is already too large.
    /// </summary>
    public static int MaxBytes(string fileName) =>
        fileName switch
        {
            "cursor-arrow.png" or "cursor-far.png" => MaxCursorBytes,
            "death.ogg" => MaxDeathSoundBytes,
            "font.ttf" or "font.otf" => MaxFontBytes,
            "background.png" or "background.jpg" or "background.webp" => MaxBackgroundBytes,

            // A manifest is a few lines of JSON.
            "manifest.json" => PackManifest.MaxBytes,

            _ when SkyFaces.IsPackFile(fileName) => SkyTexture.MaxBytes,
            _ => 0,
        };

    /// <summary>The eight bytes every PNG starts with, and the first chunk.</summary>
    private static bool IsPng(ReadOnlySpan<byte> png) =>
        png.Length >= 33
        && png[..8].SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })
        && BinaryPrimitives.ReadUInt32BigEndian(png[8..]) == 13
        && png.Slice(12, 4).SequenceEqual("IHDR"u8);

    /// <summary>Makes an InvalidDataException that names what was wrong.</summary>
    private static InvalidDataException Invalid(string message) => new(message);
}
