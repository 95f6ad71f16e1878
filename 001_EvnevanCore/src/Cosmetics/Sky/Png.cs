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
        if (!Looks(png))
            throw Invalid("The picture is not a PNG.");
        var width = BinaryPrimitives.ReadUInt32BigEndian(png[16..]);
        var height = BinaryPrimitives.ReadUInt32BigEndian(png[20..]);
        if (width > MaxSide || height > MaxSide || width == 0 || height == 0)
            throw Invalid($"The picture must be at most {MaxSide} pixels a side.");
        return ((int)width, (int)height);
    }

    public const int MaxSide = 4096;

    public const long MaxPixels = 16777216L;

    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];

    private static readonly uint[] CrcTable = MakeCrcTable();

    /// <summary>Undo one row's filter against the row above it.</summary>
    private static void Unfilter(byte filter, ReadOnlySpan<byte> row, byte[] previous, byte[] current, int bpp)
    {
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

    private static int Paeth(int a, int b, int c)
    {
        var p = a + b - c;
        var pa = Math.Abs(p - a);
        var pb = Math.Abs(p - b);
        var pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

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
        var crc = 0xffffffffu;
        foreach (var b in bytes)
            crc = CrcTable[(int)((crc ^ b) & 0xff)] ^ (crc >> 8);
        return crc ^ 0xffffffffu;
    }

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
    public static bool Looks(ReadOnlySpan<byte> png) =>
        png.Length >= 33 && png[..8].SequenceEqual(Signature)
        && BinaryPrimitives.ReadUInt32BigEndian(png[8..]) == 13
        && png[12..16].SequenceEqual("IHDR"u8);

    private static InvalidDataException Invalid(string message) => new(message);
}
