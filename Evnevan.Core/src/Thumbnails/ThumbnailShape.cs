namespace Evnevan.Core.Thumbnails;

/// <summary>
/// A pixel shape for thumbnail requests.
/// </summary>
/// <param name="Width">Requested width in pixels.</param>
/// <param name="Height">Requested height in pixels.</param>
/// <param name="Jpeg">True for the JPEG variant, false for PNG.</param>
public sealed record ThumbnailShape(int Width, int Height, bool Jpeg);

/// <summary>
/// A batch's successful image URLs by target id, separately per kind, so an
/// avatar headshot lookup never reads the game-icon map.
/// </summary>
/// <param name="Profiles">Target id → avatar headshot URL.</param>
/// <param name="Games">Target id → game-icon URL.</param>
public sealed record Thumbnails(
    System.Collections.Generic.IReadOnlyDictionary<string, string> Profiles,
    System.Collections.Generic.IReadOnlyDictionary<string, string> Games);
