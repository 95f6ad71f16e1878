using System.Text.Json;

namespace Evnevan.Core;

// Issue 7 fills this part: the installed packs and the cosmetic files a profile's mods write.
public sealed partial class CoreService
{
    private const string PacksNotReady = "Packs are not available in this build yet.";

    private Task<object?> PacksAsync(string method, JsonElement args) =>
        throw new InvalidOperationException(PacksNotReady);

    /// <summary>
    /// The files a profile's mod choice writes into an installation: each path relative to the
    /// installation folder (one of the <c>RobloxMods</c> targets) with its bytes. <paramref name="kind"/>
    /// is a profile's mods key (cursor, deathSound, font, sky); <paramref name="choice"/> is its value,
    /// a pack id or, for the sky, a built-in sky.
    /// </summary>
    private IEnumerable<KeyValuePair<string, byte[]>> ModFiles(string installationFolder, string kind, string choice) =>
        throw new InvalidOperationException(PacksNotReady);
}
