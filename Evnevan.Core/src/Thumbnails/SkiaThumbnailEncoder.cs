using SkiaSharp;

namespace Evnevan.Core.Thumbnails;

/// <summary>
/// The program's thumbnail encoder: decodes the picture, crops it to the shape's proportions
/// around its centre, scales it to the shape's size and writes it as JPEG or PNG.
/// </summary>
public sealed class SkiaThumbnailEncoder : IThumbnailEncoder
{
    public const int JpegQuality = 85;

    public byte[] Encode(byte[] picture, ThumbnailShape shape)
    {
        ArgumentNullException.ThrowIfNull(picture);
        ArgumentNullException.ThrowIfNull(shape);
        using var codec = SKCodec.Create(new SKMemoryStream(picture))
            ?? throw new InvalidDataException("The picture cannot be decoded.");
        var size = codec.Info.Size;
        if (size.Width < 1 || size.Height < 1 || size.Width > ThumbnailStore.MaxSide || size.Height > ThumbnailStore.MaxSide)
        {
            throw new InvalidDataException("The picture's size cannot be taken.");
        }

        using var source = SKBitmap.Decode(codec) ?? throw new InvalidDataException("The picture cannot be decoded.");
        // The largest centred part with the shape's proportions.
        double scale = Math.Min((double)source.Width / shape.Width, (double)source.Height / shape.Height);
        float width = (float)(shape.Width * scale), height = (float)(shape.Height * scale);
        var crop = SKRect.Create((source.Width - width) / 2, (source.Height - height) / 2, width, height);

        using var surface = SKSurface.Create(new SKImageInfo(shape.Width, shape.Height, SKColorType.Rgba8888,
            shape.Jpeg ? SKAlphaType.Opaque : SKAlphaType.Premul));
        surface.Canvas.Clear(shape.Jpeg ? SKColors.Black : SKColors.Transparent);
        using (var image = SKImage.FromBitmap(source))
        {
            surface.Canvas.DrawImage(image, crop, SKRect.Create(shape.Width, shape.Height),
                new SKSamplingOptions(SKCubicResampler.Mitchell));
        }

        using var result = surface.Snapshot();
        using var data = result.Encode(shape.Jpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png, shape.Jpeg ? JpegQuality : 100);
        return data?.ToArray() ?? throw new InvalidDataException("The thumbnail cannot be written.");
    }
}
