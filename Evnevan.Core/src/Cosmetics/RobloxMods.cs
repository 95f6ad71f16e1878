/*
 * Names the Roblox client archive paths that Evnevan's cosmetics overlay, sorts each path into a
 * cosmetic kind, and gives each kind a settings key, a display label and a compatibility note. Sky
 * paths are judged by SkyFaces. Font families are judged by a generated regex plus one excluded
 * file name. Several mappings send every value they do not list to Font.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Evnevan.Core.Cosmetics.Sky;

namespace Evnevan.Core.Cosmetics;

/// <summary>The cosmetics Evnevan applies, and where they overlay.</summary>
public static partial class RobloxMods
{
    /// <summary>
    /// The fixed paths below are matched exactly and case-sensitively by IsTarget and KindOf, so
    /// they must stay in Roblox's own spelling.
    /// </summary>
    public const string ArrowCursor = @"content/textures/Cursors/KeyboardMouse/ArrowCursor.png";
    public const string ArrowFarCursor = @"content/textures/Cursors/KeyboardMouse/ArrowFarCursor.png";
    /// <summary>
    /// Both death sound paths map to ModKind.DeathSound in KindOf.
    /// </summary>
    public const string DeathSound = @"content/sounds/oof.ogg";
    public const string LegacyDeathSound = @"content/sounds/ouch.ogg";
    public const string CustomFont = @"content/fonts/CustomFont.ttf";
    public const string FamiliesFolder = @"content/fonts/families";
    /// <summary>
    /// This file name passes the FamilyName pattern, so IsFamilyName has to exclude it by name.
    /// </summary>
    public const string CjkFallbackFamily = "NotoSansCJKFallback.json";
    /// <summary>
    /// This matches the 128 family slots counted in MaxTargets.
    /// </summary>
    public const int MaxFamilies = 128;
    /// <summary>5 fixed paths + 6 sky faces + 128 font families.</summary>
    public const int MaxTargets = 5 + 6 + MaxFamilies;
    /// <summary>
    /// Compatibility returns this note for any kind when supported is false.
    /// </summary>
    public const string Unsupported = "No effect in this Roblox version.";

    /// <summary>
    /// This is the order in which the four kinds are listed.
    /// </summary>
    public static IReadOnlyList<ModKind> Kinds { get; } = [ModKind.Cursor, ModKind.DeathSound, ModKind.Font, ModKind.Sky];

    /// <summary>
    /// This gives the kind's settings key. Any kind not listed, Font included, gets "font".
    /// </summary>
    public static string Key(ModKind kind) => kind switch
    {
        ModKind.Cursor => "cursor",
        ModKind.DeathSound => "deathSound",
        ModKind.Sky => "sky",
        _ => "font",
    };

    /// <summary>Whether the path is a cosmetic overlay target.</summary>
    public static bool IsTarget(string path) =>
        path is ArrowCursor or ArrowFarCursor or DeathSound or LegacyDeathSound or CustomFont
            || IsFamily(path) || SkyFaces.IsTarget(path);

    /// <summary>A setting font-family JSON file in Roblox's client archive.</summary>
    public static bool IsFamily(string path) =>
        path.StartsWith(FamiliesFolder + "/", StringComparison.Ordinal)
        && IsFamilyName(path[(FamiliesFolder.Length + 1)..]);

    /// <summary>
    /// The name has no folder part. It must match FamilyName and must not be the CJK fallback file.
    /// "Arial.json" passes. "_x.json" and "a/b.json" fail.
    /// </summary>
    public static bool IsFamilyName(string name) =>
        FamilyName().IsMatch(name) && name != CjkFallbackFamily;

    /// <summary>
    /// Any path that is not a cursor, death sound or sky face maps to Font, even if it is not a
    /// target, so callers should test IsTarget first.
    /// </summary>
    public static ModKind KindOf(string path) => path switch
    {
        ArrowCursor or ArrowFarCursor => ModKind.Cursor,
        DeathSound or LegacyDeathSound => ModKind.DeathSound,
        _ when SkyFaces.IsTarget(path) => ModKind.Sky,
        _ => ModKind.Font,
    };

    /// <summary>
    /// This gives the display name. Any kind not listed gets "Font".
    /// </summary>
    public static string Label(ModKind kind) => kind switch
    {
        ModKind.Cursor => "Cursor",
        ModKind.DeathSound => "Death sound",
        ModKind.Sky => "Sky",
        _ => "Font",
    };

    public static (string Status, string Note) Compatibility(ModKind kind, bool supported)
    {
        // An unsupported version wins over the kind, so every kind then shows the same note.
        if (!supported) return ("unsupported", Unsupported);
        return kind switch
        {
            ModKind.Cursor => (
                "works",
                "Works in this Roblox version. Experiences that set their own cursor override it."),
            ModKind.DeathSound => (
                "unverified",
                "Experimental. Experiences with their own death sound keep it."),
            ModKind.Sky => (
                "unverified",
                "Experimental. Experiences that set their own sky keep it."),
            _ => (
                "unverified",
                "Experimental. Roblox may still use its own fonts in places."),
        };
    }

    /// <summary>
    /// The name starts with an ASCII letter or digit, followed by up to 63 letters, digits,
    /// underscores or hyphens, then ".json". "\z" anchors at the true end, so a trailing newline
    /// cannot match.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9_-]{0,63}\.json\z", RegexOptions.CultureInvariant)]
    private static partial Regex FamilyName();
}
