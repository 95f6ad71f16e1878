namespace Evnevan.Core.Cosmetics;

/// <summary>
/// Base of the three sealed background kinds; records compare by value, but Picture arrays compare
/// by reference.
/// </summary>
internal abstract record DraftBackground;

/// <summary>A bundled live scene, with its element overrides or null.</summary>
internal sealed record DraftSceneBackground(string Scene, PackSceneOptions? Options) : DraftBackground;

/// <summary>A picture of the maker's, shown with blur and dim.</summary>
internal sealed record DraftImageBackground(byte[] Picture, double Blur, double Dim) : DraftBackground;

/// <summary>A solid color.</summary>
internal sealed record DraftSolidBackground(string Color) : DraftBackground;
