namespace Evnevan.Core.Games;

/// <summary>The picture formats the caches keep.</summary>
public enum ImageFormat
{
    Png,
    Jpeg,
    WebP,
}
