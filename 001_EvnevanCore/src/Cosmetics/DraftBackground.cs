namespace Evnevan.Core.Cosmetics;

internal abstract record DraftBackground;
