/*
 * Reads and checks PNG bytes. Size and Looks read only the fixed IHDR header. Decode uses Size,
 * walks the chunks, inflates the joined IDAT data, then undoes each row's filter into RGBA. Checks
 * run in order: MaxSide, then MaxPixels, then bit depth, colour type, compression, filter and
 * interlace. Chunk helpers frame a body with its length, type and CRC.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;

namespace Evnevan.Core.Cosmetics.Sky;

/// <summary>
/// A small PNG reader and writer.
/// </summary>
public static class Png
{
    /// <summary>Get the size from a PNG's own header, without decoding the pixels.</summary>
    public static (int Width, int Height) Size(ReadOnlySpan<byte> png)
    {
        // Looks guarantees the 33 bytes that the offsets below read.
        if (!Looks(png))
            throw Invalid("The picture is not a PNG.");
        // IHDR's body starts at byte 16: width at 16, height at 20, both big-endian.
        var width = BinaryPrimitives.ReadUInt32BigEndian(png[16..]);
        var height = BinaryPrimitives.ReadUInt32BigEndian(png[20..]);
        // A zero side is rejected here. Because MaxSide fits in an int, the casts below cannot
        // overflow.
        if (width > MaxSide || height > MaxSide || width == 0 || height == 0)
            throw Invalid($"The picture must be at most {MaxSide} pixels a side.");
        return ((int)width, (int)height);
    }

    /// <summary>
    /// Read a PNG's pixels as red-green-blue-alpha: 8 bits a sample, greyscale, RGB, palette,
    /// greyscale with alpha or RGBA, not interlaced.
    /// </summary>
    /// <exception cref="InvalidDataException"/>
    public static RgbaImage Decode(ReadOnlySpan<byte> png)
    {
        // MaxPixels is 4096 × 4096, so this check fails only if MaxSide is raised.
        var (width, height) = Size(png);
        if ((long)width * height > MaxPixels)
            throw Invalid("The picture has too many pixels.");
        // These are IHDR bytes 24 and 26 to 28: bit depth, compression, filter and interlace. Byte
        // 25 is the colour type.
        if (png[24] != 8 || png[26] != 0 || png[27] != 0 || png[28] != 0)
            throw Invalid("Only 8-bit, non-interlaced PNG pictures can be read.");
        var color = png[25];
        // With 8-bit samples, bytes per pixel equals channels. Palette (3) and greyscale (0) use
        // one index or grey byte.
        var channels = color switch
        {
            0 or 3 => 1,
            2 => 3,
            4 => 2,
            6 => 4,
            _ => throw Invalid("The picture is damaged."),
        };

        byte[]? palette = null;
        byte[]? alphas = null;
        using var compressed = new MemoryStream();
        // Chunks start right after the 8-byte signature. The loop exits only at IEND or by
        // throwing.
        for (var at = 8; ; )
        {
            // Twelve bytes are the length, type and CRC around each body. The length is compared
            // to the space left, so a huge value cannot overflow.
            if (png.Length - at < 12)
                throw Invalid("The picture is cut short.");
            var length = BinaryPrimitives.ReadUInt32BigEndian(png[at..]);
            if (length > png.Length - at - 12)
                throw Invalid("The picture is cut short.");
            var type = png.Slice(at + 4, 4);
            var body = png.Slice(at + 8, (int)length);
            if (type.SequenceEqual("IEND"u8))
                break;
            if (type.SequenceEqual("IDAT"u8))
                compressed.Write(body);
            else if (type.SequenceEqual("PLTE"u8))
                palette = body.ToArray();
            else if (type.SequenceEqual("tRNS"u8))
                alphas = body.ToArray();
            // This skips the body and its 4-byte CRC. The CRC is not checked.
            at += 12 + (int)length;
        }
        if (color == 3 && palette is null)
            throw Invalid("The picture is damaged.");

        var stride = width * channels;
        // Each row carries one leading filter byte. Width 3 RGB gives stride 9 and 10 raw bytes a
        // row.
        var raw = new byte[(long)(stride + 1) * height];
        compressed.Position = 0;
        try
        {
            using var inflate = new ZLibStream(compressed, CompressionMode.Decompress);
            // Too little inflated data throws EndOfStreamException. Extra data is ignored.
            inflate.ReadExactly(raw);
        }
        catch (Exception error) when (error is EndOfStreamException or InvalidDataException)
        {
            throw Invalid("The picture is damaged.");
        }

        // The largest image, 4096 × 4096 × 4, is 67,108,864 bytes, which fits in an int.
        var pixels = new byte[width * height * 4];
        // This starts as zeros, which PNG requires as the "row above" the first row.
        var previous = new byte[stride];
        var current = new byte[stride];
        for (var y = 0; y < height; y++)
        {
            var row = raw.AsSpan(y * (stride + 1), stride + 1);
            Unfilter(row[0], row[1..], previous, current, channels);
            for (var x = 0; x < width; x++)
            {
                var to = ((y * width) + x) * 4;
                var from = x * channels;
                switch (color)
                {
                    case 0:
                    case 4:
                        pixels[to] = pixels[to + 1] = pixels[to + 2] = current[from];
                        pixels[to + 3] = color == 4 ? current[from + 1] : (byte)255;
                        break;
                    case 3:
                        var index = current[from];
                        // An index past the palette's end is rejected.
                        if ((index * 3) + 2 >= palette!.Length)
                            throw Invalid("The picture is damaged.");
                        pixels[to] = palette[index * 3];
                        pixels[to + 1] = palette[(index * 3) + 1];
                        pixels[to + 2] = palette[(index * 3) + 2];
                        // A missing tRNS entry means fully opaque.
                        pixels[to + 3] = alphas is not null && index < alphas.Length ? alphas[index] : (byte)255;
                        break;
                    default:
                        pixels[to] = current[from];
                        pixels[to + 1] = current[from + 1];
                        pixels[to + 2] = current[from + 2];
                        pixels[to + 3] = color == 6 ? current[from + 3] : (byte)255;
                        break;
                }
            }
            (previous, current) = (current, previous);
        }
        return new RgbaImage(width, height, pixels);
    }

    /// <summary>
    /// This is the largest width or height, in pixels.
    /// </summary>
    public const int MaxSide = 4096;

    public const long MaxPixels = 16777216L;

    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>
    /// The lookup table is built once, when the class is first used.
    /// </summary>
    private static readonly uint[] CrcTable = MakeCrcTable();

    /// <summary>Undo one row's filter against the row above it.</summary>
    private static void Unfilter(byte filter, ReadOnlySpan<byte> row, byte[] previous, byte[] current, int bpp)
    {
        // A byte whose left or upper-left neighbour falls before the row's start uses 0 for it.
        for (var x = 0; x < row.Length; x++)
        {
            var left = x >= bpp ? current[x - bpp] : 0;
            var up = previous[x];
            var upLeft = x >= bpp ? previous[x - bpp] : 0;
            current[x] = filter switch
            {
                0 => row[x],
                1 => (byte)(row[x] + left),
                2 => (byte)(row[x] + up),
                3 => (byte)(row[x] + ((left + up) >> 1)),
                4 => (byte)(row[x] + Paeth(left, up, upLeft)),
                _ => throw Invalid("The picture is damaged."),
            };
        }
    }

    /// <summary>
    /// Predicts from left (a), up (b) and upper-left (c), with ties going to a, then b. For 10, 20,
    /// 15: p is 15, the distances are 5, 5 and 0, so it returns 15.
    /// </summary>
    private static int Paeth(int a, int b, int c)
    {
        var p = a + b - c;
        var pa = Math.Abs(p - a);
        var pb = Math.Abs(p - b);
        var pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    /// <summary>
    /// The CRC covers the type and body but not the length.
    /// </summary>
    private static void WriteChunk(Stream output, ReadOnlySpan<byte> type, ReadOnlySpan<byte> body)
    {
        var size = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(size, (uint)body.Length);
        output.Write(size);
        var covered = new byte[4 + body.Length];
        type.CopyTo(covered);
        body.CopyTo(covered.AsSpan(4));
        output.Write(covered);
        BinaryPrimitives.WriteUInt32BigEndian(size, Crc(covered));
        output.Write(size);
    }

    private static uint Crc(ReadOnlySpan<byte> bytes)
    {
        // The register starts as all ones and is inverted at the end.
        var crc = 0xffffffffu;
        foreach (var b in bytes)
            crc = CrcTable[(int)((crc ^ b) & 0xff)] ^ (crc >> 8);
        return crc ^ 0xffffffffu;
    }

    /// <summary>
    /// Each of the 256 entries is its byte value shifted right eight times, XORed with the
    /// polynomial whenever a 1 bit falls out.
    /// </summary>
    private static uint[] MakeCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            var c = n;
            for (var k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xedb88320u ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }
    /// <summary>
    /// 33 bytes is the 8-byte signature plus a 13-byte IHDR body with its length, type and CRC.
    /// </summary>
    public static bool Looks(ReadOnlySpan<byte> png) =>
        png.Length >= 33 && png[..8].SequenceEqual(Signature)
        && BinaryPrimitives.ReadUInt32BigEndian(png[8..]) == 13
        && png[12..16].SequenceEqual("IHDR"u8);

    private static InvalidDataException Invalid(string message) => new(message);
}
