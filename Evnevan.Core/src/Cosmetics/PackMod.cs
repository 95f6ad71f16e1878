using System.Collections.Generic;

namespace Evnevan.Core.Cosmetics;

/// <summary>
/// A pack of replacement files: its id, its name and the bytes of each file.
/// </summary>
public sealed record PackMod(
    string PackId,
    string PackName,
    IReadOnlyList<byte[]> Files);
