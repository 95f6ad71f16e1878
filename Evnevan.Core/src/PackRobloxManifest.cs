/*
 * Records for a pack's Roblox manifest: cursor, death-sound and font strings, plus an optional sky
 * that defaults to null.
 */
namespace Evnevan.Core;

public sealed record PackRobloxManifest(string CursorArrow, string CursorFar,
                                        string DeathSound, string Font,
                                        PackSky? Sky = null);

/// <summary>
/// A built-in sky carries a string, while a faces sky carries no data.
/// </summary>
public abstract record PackSky;

public sealed record PackBuiltInSky(string Sky) : PackSky;

public sealed record PackFacesSky() : PackSky;
