namespace Evnevan.Core.Cosmetics;

/// <summary>What a pack's sky is: nothing extra, one the game draws, or six faces.</summary>
internal abstract record DraftSky;

/// <summary>A pack with no sky.</summary>
internal sealed record DraftSkyNone : DraftSky;

/// <summary>
/// One of the game's own skies.
/// </summary>
/// <param name="Sky">The built-in sky's name.</param>
internal sealed record DraftSkyBuiltIn(string Sky) : DraftSky;

/// <summary>
/// One picture for each face of the cube.
/// </summary>
internal sealed record DraftSkyFaces(IReadOnlyList<byte[]> Faces) : DraftSky;

/// <summary>
/// A draft pack's data.
/// </summary>
/// <param name="Id">the pack's id</param>
/// <param name="Name">the pack's name</param>
/// <param name="Description">the pack's description</param>
/// <param name="Palette">every color the pack sets</param>
/// <param name="Background">what the background is</param>
/// <param name="UiFont">the UI font the pack names, or null</param>
/// <param name="Sounds">the sounds the pack names, or null</param>
/// <param name="CursorArrow">the default cursor's PNG, or null</param>
/// <param name="CursorFar">the far cursor's PNG, or null</param>
/// <param name="DeathSound">the death sound's OGG, or null</param>
/// <param name="Font">the font's TTF or OTF, or null</param>
/// <param name="Sky">what the sky is, or null</param>
internal sealed record PackDraftData(
    string Id,
    string Name,
    string Description,
    PackPalette Palette,
    DraftBackground Background,
    string? UiFont,
    string? Sounds,
    byte[]? CursorArrow,
    byte[]? CursorFar,
    byte[]? DeathSound,
    byte[]? Font,
    DraftSky? Sky = null);
