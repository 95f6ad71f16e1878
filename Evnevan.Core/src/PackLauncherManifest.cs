/*
 * Immutable record of optional launcher settings; every member may be null.
 */
namespace Evnevan.Core;

public sealed record PackLauncherManifest(
  PackPalette? Palette,
  PackBackground? Background,
  string? Font,
  string? Sounds
);
