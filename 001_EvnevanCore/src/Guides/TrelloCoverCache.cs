using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Evnevan.Core.Guides;

/// <summary>
/// Card covers of Trello guides, kept under the public folder's <c>guides</c> folder as
/// <c>{guideId}-{coverId}.{png|jpg|webp}</c>, the cover id standing for the address the picture
/// came from.
/// </summary>
public sealed partial class TrelloCoverCache
{
    public const string FolderName = "guides";

    /// <summary>Whether a file name is one this cache writes, so cleanup may remove it.</summary>
    public static bool IsCoverFile(string fileName) => fileName is not null && CoverFile().IsMatch(fileName);

    /// <summary>The id of the cover at an address: the first 32 hex digits of its SHA-256.</summary>
    public static string CoverId(string sourceUrl)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sourceUrl)))[..32];

    [GeneratedRegex(@"^[0-9a-f]{32}-[0-9a-f]{32}\.(?:png|jpg|webp)\z", RegexOptions.CultureInvariant)]
    private static partial Regex CoverFile();
}
