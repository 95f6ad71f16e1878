using System.Text.Json;

namespace Evnevan.Core;

// Issue 7 fills this part: the installed packs and the cosmetic files a profile's mods write.
public sealed partial class CoreService
{
    private const string PacksNotReady = "Packs are not available in this build yet.";

    private Task<object?> PacksAsync(string method, JsonElement args) =>
        throw new InvalidOperationException(PacksNotReady);
}
