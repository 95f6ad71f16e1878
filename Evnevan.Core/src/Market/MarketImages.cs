using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Evnevan.Core.Games;

namespace Evnevan.Core.Market;

/// <summary>Thumbnails for items and bundle pages, downloaded once and thereafter served from
/// the site that already hosts the game icons — the market's normal read path then spends no
/// requests at all on imagery, so detail everywhere costs only what the games already do.</summary>
public sealed partial class MarketImages
{
    public const string FolderName = "market";
    public const int DefaultMaxFiles = 1500;
    /// <summary>
    /// This is 4 × 1024 × 1024 bytes. Anything larger is refused without its format being
    /// inspected.
    /// </summary>
    public const int MaxBytes = 4_194_304;
    private readonly string publicRoot;
    private readonly string folder;
    private readonly string baseUrl;
    private readonly int maxFiles;
    private Dictionary<string, string> index; // key → file name
    private readonly object gate = new();

    public MarketImages(string publicRoot, string publicBaseUrl, int maxFiles = DefaultMaxFiles)
    {
        // The trailing slash is what lets addresses be built by plain concatenation: base +
        // "market/" + file name.
        if (!Uri.TryCreate(publicBaseUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || !publicBaseUrl.EndsWith('/'))
        {
            throw new ArgumentException("The cache host address must be an https address ending in a slash.", nameof(publicBaseUrl));
        }
        ArgumentOutOfRangeException.ThrowIfLessThan(maxFiles, 1);
        this.publicRoot = Path.GetFullPath(publicRoot);
        folder = Path.Combine(this.publicRoot, FolderName);
        baseUrl = publicBaseUrl + FolderName + "/";
        this.maxFiles = maxFiles;
    }

    /// <summary>What a key is allowed to look like — checked again wherever a request is built.</summary>
    public static bool IsKey(string key) => key != null && KeyPattern().IsMatch(key);

    /// <summary>The cached address for a key, or null when nothing has been fetched for it yet.</summary>
    public string Url(string key)
    {
        lock (gate)
        {
            // The key is not validated here. An unknown or malformed key simply finds nothing.
            return Index().TryGetValue(key, out var name) ? baseUrl + name : null;
        }
    }

    /// <summary>Whether a key is cached under exactly this source — which is how "an item got a
    /// new image" is noticed: a new address is a new Roblox asset id.</summary>
    public bool HasFrom(string key, string sourceUrl)
    {
        lock (gate)
        {
            // Matching the stem plus a dot ignores the extension, so the same source counts
            // whether it was stored as png, jpg or webp.
            return Index().TryGetValue(key, out var name) && name.StartsWith(Stem(key, sourceUrl) + ".", StringComparison.Ordinal);
        }
    }

    /// <summary>Writes a downloaded image under its key, replacing whatever the key had, and
    /// returns its new address. <paramref name="sourceUrl"/> is remembered so a changed
    /// thumbnail elsewhere shows up as new content rather than a refetch every time anyone looks.</summary>
    /// <remarks>Synchronous: image bytes are kilobytes, and a queue already paced to an hour would
    /// gain nothing from an async seam.</remarks>
    public string Store(string key, string sourceUrl, byte[] bytes)
    {
        if (!IsKey(key))
        {
            throw new ArgumentException("Invalid image key.", nameof(key));
        }
        // Oversized bytes never reach detection. Any format other than these three returns null
        // and writes nothing.
        var format = bytes.Length > MaxBytes ? null : ImageCache.Detect(bytes);
        var extension = format switch
        {
            ImageFormat.Png => ".png",
            ImageFormat.Jpeg => ".jpg",
            ImageFormat.WebP => ".webp",
            _ => null,
        };
        if (extension == null)
        {
            return null;
        }
        var name = Stem(key, sourceUrl) + extension;
        lock (gate)
        {
            try
            {
                // A link cannot redirect the tree (ImageCache's rule, again): the image stays on
                // its catalogue page, nothing is cached, and that is all that happens.
                if (!Directory.Exists(publicRoot) || IsLink(publicRoot))
                {
                    return null;
                }
                Directory.CreateDirectory(folder);
                if (IsLink(folder))
                {
                    return null;
                }
                var path = Path.Combine(folder, name);
                // The dot prefix and the .tmp ending never match FileName, so a leftover temporary
                // is never indexed.
                var temporary = Path.Combine(folder, "." + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    File.WriteAllBytes(temporary, bytes);
                    // Writing aside and then moving over means the served path never holds a
                    // half-written file.
                    File.Move(temporary, path, overwrite: true);
                }
                finally
                {
                    // After a successful move the temporary is gone, so this only matters when the
                    // write or the move failed.
                    TryDelete(temporary);
                }
                var files = Index();
                // The same name means the same source was stored again, and the move already
                // replaced it in place.
                if (files.TryGetValue(key, out var previous) && previous != name)
                {
                    // A different image for the same key: the old file is dead weight now.
                    TryDelete(Path.Combine(folder, previous));
                }
                files[key] = name;
                Trim(files);
                return baseUrl + name;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return null; // a failed write simply leaves no cached image for that key
            }
        }
    }

    /// <summary>Key → file name of what is on disk: read from the folder on first use, then kept by
    /// <see cref="Store"/>. Of two files for one key, the newer is the one that counts.</summary>
    private Dictionary<string, string> Index()
    {
        // Callers hold gate. The folder is scanned only once per instance.
        if (index != null)
        {
            return index;
        }
        var found = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            if (Directory.Exists(folder))
            {
                // Oldest first, so when two files share a key the later write overwrites the
                // earlier one in found.
                foreach (var file in new DirectoryInfo(folder).EnumerateFiles().OrderBy(file => file.LastWriteTimeUtc))
                {
                    var match = FileName().Match(file.Name);
                    if (match.Success)
                    {
                        found[match.Groups["key"].Value] = file.Name;
                    }
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An unreadable folder simply starts the cache empty.
        }
        return index = found;
    }

    /// <summary>Keeps the folder from growing without limit: the oldest files go first, by
    /// modification time, which each rewrite of a key resets — so this is roughly recently-used.</summary>
    private void Trim(Dictionary<string, string> files)
    {
        if (files.Count <= maxFiles)
        {
            return;
        }
        foreach (var (key, info) in files
            .Select(pair => (pair.Key, Info: new FileInfo(Path.Combine(folder, pair.Value))))
            .OrderBy(entry => entry.Info.Exists ? entry.Info.LastWriteTimeUtc : DateTime.MinValue)
            .Take(files.Count - maxFiles)
            .ToList())
        {
            TryDelete(info.FullName);
            files.Remove(key);
        }
    }

    /// <summary>&lt;key&gt;-&lt;first 12 hex of sha256(source)&gt; — stable for a
    /// given source, which is what "already have this one" rests on.</summary>
    private static string Stem(string key, string sourceUrl) =>
        key + "-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sourceUrl)))[..12];

    /// <summary>
    /// GetAttributes throws when the path is missing. That is why the root's existence is checked
    /// first and the folder is created before its own check.
    /// </summary>
    private static bool IsLink(string path) => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Ids run from 1 to 20 digits with no leading zero. Unlike $, \z also rejects a trailing
    /// newline.
    /// </summary>
    [GeneratedRegex(@"^(?:asset|bundle|group)-[1-9][0-9]{0,19}\z", RegexOptions.CultureInvariant)]
    private static partial Regex KeyPattern();

    /// <summary>
    /// The key group is exactly KeyPattern, so a file name yields back the key Stem was given.
    /// </summary>
    [GeneratedRegex(@"^(?<key>(?:asset|bundle|group)-[1-9][0-9]{0,19})-[0-9a-f]{12}\.(?:png|jpg|webp)\z", RegexOptions.CultureInvariant)]
    private static partial Regex FileName();
}
