/*
 * Holds a picture's width, height and RGBA bytes. The constructor checks both against Png's
 * limits.
 */
using System.IO;

namespace Evnevan.Core.Cosmetics.Sky;

/// <summary>
/// A decoded picture as red-green-blue-alpha bytes, four per pixel.
/// </summary>
public sealed class RgbaImage
{
    /// <summary>
    /// A null pixels argument gets a zeroed buffer of width × height × 4 bytes.
    /// </summary>
    public RgbaImage(int width, int height, byte[]? pixels = null)
    {
        if (width <= 0 || height <= 0 || (long)width * height > Png.MaxPixels)
            throw new InvalidDataException("The picture's size is out of range.");
        Width = width;
        Height = height;
        Pixels = pixels ?? new byte[width * height * 4];
        if (Pixels.Length != width * height * 4)
            throw new InvalidDataException("The picture's pixels do not match its size.");
    }

    public int Width { get; }
    public int Height { get; }
    public byte[] Pixels { get; }
}
