namespace Evnevan.Core.Cosmetics;

/// <summary>The kinds of cosmetic Evnevan can change in the Roblox client.</summary>
public enum ModKind
{
    Cursor,
    DeathSound,
    Font,
    Sky,
}
