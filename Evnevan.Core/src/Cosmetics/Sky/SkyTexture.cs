using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace Evnevan.Core.Cosmetics.Sky;

/// <summary>
/// The sky faces in the texture format of the Player's <c>sky512_*.tex</c> files: a DirectDraw
/// Surface holding one uncompressed 32-bit picture, blue-green-red-alpha, with no mipmaps.
/// </summary>
public static class SkyTexture
{
    /// <summary>The sides, in pixels, a sky face may have.</summary>
    public static IReadOnlyList<int> Sides { get; } = [512, 1024];

    private const int HeaderBytes = 128;

    /// <summary>A 1024-pixel face with its header.</summary>
    public const int MaxBytes = HeaderBytes + (1024 * 1024 * 4);

    /// <summary>Writes one square face, 512 or 1024 pixels a side.</summary>
    /// <exception cref="InvalidDataException"/>
    public static byte[] Encode(RgbaImage face)
    {
        if (face.Width != face.Height || !Sides.Contains(face.Width))
            throw new InvalidDataException("A sky face must be square, 512 or 1024 pixels a side.");
        var side = face.Width;
        var bytes = new byte[HeaderBytes + (side * side * 4)];
        var header = bytes.AsSpan();
        "DDS "u8.CopyTo(header);
        Write(header, 4, 124);                  // header size
        Write(header, 8, 0x1 | 0x2 | 0x4 | 0x8 | 0x1000); // caps, height, width, pitch, pixel format
        Write(header, 12, (uint)side);          // height
        Write(header, 16, (uint)side);          // width
        Write(header, 20, (uint)side * 4);      // pitch
        Write(header, 76, 32);                  // pixel format size
        Write(header, 80, 0x40 | 0x1);          // RGB with alpha
        Write(header, 88, 32);                  // bits a pixel
        Write(header, 92, 0x00FF0000);          // red
        Write(header, 96, 0x0000FF00);          // green
        Write(header, 100, 0x000000FF);         // blue
        Write(header, 104, 0xFF000000);         // alpha
        Write(header, 108, 0x1000);             // a texture
        var pixels = face.Pixels;
        for (var i = 0; i < pixels.Length; i += 4)
        {
            bytes[HeaderBytes + i] = pixels[i + 2];
            bytes[HeaderBytes + i + 1] = pixels[i + 1];
            bytes[HeaderBytes + i + 2] = pixels[i];
            bytes[HeaderBytes + i + 3] = pixels[i + 3];
        }
        return bytes;
    }

    /// <summary>Checks a face is one <see cref="Encode"/> would write.</summary>
    /// <exception cref="InvalidDataException"/>
    public static void Check(ReadOnlySpan<byte> texture)
    {
        if (texture.Length < HeaderBytes || !texture[..4].SequenceEqual("DDS "u8)
            || Read(texture, 4) != 124 || Read(texture, 76) != 32
            || (Read(texture, 80) & 0x40) == 0 || Read(texture, 88) != 32
            || Read(texture, 92) != 0x00FF0000 || Read(texture, 96) != 0x0000FF00
            || Read(texture, 100) != 0x000000FF || Read(texture, 104) != 0xFF000000)
        {
            throw new InvalidDataException("A sky face is not a sky texture Evnevan can use.");
        }
        var side = Read(texture, 16);
        if (Read(texture, 12) != side || !Sides.Contains((int)Math.Min(side, int.MaxValue))
            || texture.Length != HeaderBytes + ((long)side * side * 4))
        {
            throw new InvalidDataException("A sky face must be square, 512 or 1024 pixels a side.");
        }
    }

    private static void Write(Span<byte> header, int at, uint value) =>
        BinaryPrimitives.WriteUInt32LittleEndian(header[at..], value);

    private static uint Read(ReadOnlySpan<byte> header, int at) =>
        BinaryPrimitives.ReadUInt32LittleEndian(header[at..]);
}
