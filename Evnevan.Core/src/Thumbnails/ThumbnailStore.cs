using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Evnevan.Core.Games;

namespace Evnevan.Core.Thumbnails;

/// <summary>
/// Members' own thumbnails, written into the public folder served under the thumbnails address,
/// and a small list recording which picture belongs to which id. Every picture is re-encoded by
/// the encoder before it is kept. Reading the list keeps only safe values, and only entries whose
/// file is still there are shown. Only Pro members may replace a thumbnail.
/// </summary>
public sealed partial class ThumbnailStore
{
    public const string FileName = "thumbnails.json";
    public const string FolderName = "thumbnails";
    /// <summary>
    /// 8 MiB for an incoming picture and 2 MiB for a re-encoded one. Has applies the same 2 MiB
    /// bound when deciding what to show.
    /// </summary>
    public const int MaxPictureBytes = 8_388_608;
    public const int MaxStoredBytes = 2_097_152;
    public const int MaxSide = 8192;
    public const int MaxProfiles = 50;
    public const int MaxGames = 500;

    /// <summary>
    /// Which card picture every sending page uses is fixed here, so that no value from a request
    /// can decide the kind or the size it comes out of.
    /// </summary>
    public static readonly ThumbnailShape ProfileShape = new(256, 256, false);
    public static readonly ThumbnailShape GameShape = new(960, 540, true);

    /// <summary>The largest list file that is still read; a bigger one is ignored.</summary>
    private const int MaxFileBytes = 262_144;

    /// <summary>The exact sentence a sending page shows to a member without Pro.</summary>
    public const string ProMessage = "Your own thumbnails are part of Evnevan Pro.";

    /// <summary>The exact sentence a sending page shows when the picture cannot be read at all.</summary>
    public const string TypeMessage = "Choose a PNG, JPEG or WebP picture.";

    /// <summary>The exact sentence a sending page shows when the picture is too big.</summary>
    public const string SizeMessage = "Choose a picture of at most 8 MB.";

    /// <summary>The exact sentence a sending page shows when the picture cannot be handled.</summary>
    public const string UnreadableMessage = "Evnevan could not read that picture.";

    /// <summary>The exact sentence a sending page shows when a request is malformed.</summary>
    public const string ArgumentsMessage = "Send a kind (profile or game), its id and the picture.";

    /// <summary>The exact sentence a sending page shows when a list of thumbnails is full.</summary>
    public const string FullMessage = "Evnevan keeps up to 50 profile thumbnails and 500 game thumbnails. Reset one first.";

    /// <summary>The exact sentence a sending page shows when the thumbnail cannot be kept.</summary>
    public const string SaveFailedMessage = "Evnevan could not save the thumbnail.";

    private readonly string path;
    private readonly string publicRoot;
    private readonly string folder;
    private readonly string baseUrl;
    private readonly IThumbnailEncoder encoder;
    private readonly Func<CancellationToken, Task<bool>> isPro;
    private readonly object gate = new();

    public ThumbnailStore(string dataRoot, string publicRoot, string publicBaseUrl, IThumbnailEncoder encoder, Func<CancellationToken, Task<bool>> isPro)
    {
        // The trailing slash lets the folder name be appended straight on, giving the base address
        // followed by "thumbnails/".
        if (!Uri.TryCreate(publicBaseUrl, UriKind.Absolute, out Uri? address) || address.Scheme != Uri.UriSchemeHttps || !publicBaseUrl.EndsWith('/'))
        {
            throw new ArgumentException("The cache host address must be an https address ending in a slash.", nameof(publicBaseUrl));
        }
        // Full paths are fixed once, so later changes of the working directory cannot move the
        // list or the folder.
        path = Path.Combine(Path.GetFullPath(dataRoot), FileName);
        this.publicRoot = Path.GetFullPath(publicRoot);
        folder = Path.Combine(this.publicRoot, FolderName);
        baseUrl = publicBaseUrl + FolderName + '/';
        this.encoder = encoder ?? throw new ArgumentNullException(nameof(encoder));
        this.isPro = isPro ?? throw new ArgumentNullException(nameof(isPro));
    }

    /// <summary>Which stored thumbnails Evnevan still keeps a picture for, in one snapshot.</summary>
    public Thumbnails List()
    {
        lock (gate)
        {
            return Describe(Load());
        }
    }

    /// <summary>Replaces one thumbnail. The picture is re-encoded before anything is kept.</summary>
    public async Task<Thumbnails> SetAsync(string kind, string id, byte[] picture, CancellationToken cancellation)
    {
        CheckTarget(kind, id);
        ArgumentNullException.ThrowIfNull(picture);
        // Pro is checked before size or format, so a member without Pro always gets ProMessage,
        // whatever the picture.
        if (!await isPro(cancellation))
        {
            throw new InvalidOperationException(ProMessage);
        }
        if (picture.Length > MaxPictureBytes)
        {
            throw new InvalidDataException(SizeMessage);
        }
        if (ImageCache.Detect(picture) is null)
        {
            throw new InvalidDataException(TypeMessage);
        }
        ThumbnailShape shape = kind == "profile" ? ProfileShape : GameShape;
        byte[] bytes;
        try
        {
            bytes = encoder.Encode(picture, shape);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any failure of the encoder is reported as an unreadable picture.
            throw new InvalidDataException(UnreadableMessage);
        }
        // A result that is empty, too big or not of the format this store asked for is turned
        // away like a damaged picture.
        if (bytes.Length > MaxStoredBytes || bytes.Length == 0 || ImageCache.Detect(bytes) != (shape.Jpeg ? ImageFormat.Jpeg : ImageFormat.Png))
        {
            throw new InvalidDataException(UnreadableMessage);
        }
        // The name depends only on the inputs, so it is worked out outside the lock. A new picture
        // for the same id gets a new name, because part of it is the hash of the bytes.
        string name = Name(kind, id, bytes, shape);
        lock (gate)
        {
            State state = Load();
            Dictionary<string, string> map = kind == "profile" ? state.Profiles : state.Games;
            // The limit counts only new ids. Replacing an id already listed still works when the
            // group is full.
            if (!map.ContainsKey(id) && map.Count >= (kind == "profile" ? MaxProfiles : MaxGames))
            {
                throw new InvalidOperationException(FullMessage);
            }
            try
            {
                // The store never creates the public root. It only creates its own folder inside
                // it.
                if (!Directory.Exists(publicRoot) || IsLink(publicRoot))
                {
                    throw new IOException("The public folder is missing.");
                }
                Directory.CreateDirectory(folder);
                // CreateDirectory does nothing when the folder already exists, so an existing link
                // has to be caught after the call.
                if (IsLink(folder))
                {
                    throw new IOException("The thumbnails folder is a link.");
                }
                // The order matters. The picture is written before the list names it, and the old
                // file is deleted only after the list is saved. If the save fails, the saved list
                // still names the old, still present file. The change made to the map here is
                // lost, because every call reloads the state.
                WriteFile(Path.Combine(folder, name), bytes);
                map.TryGetValue(id, out string? previous);
                map[id] = name;
                Save(state);
                // Identical bytes give the same name, and that file must not be deleted.
                if (previous is not null && previous != name)
                {
                    TryDelete(Path.Combine(folder, previous));
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                throw new InvalidOperationException(SaveFailedMessage);
            }
            return Describe(state);
        }
    }

    /// <summary>Puts one thumbnail back to Evnevan's own.</summary>
    public Thumbnails Reset(string kind, string id)
    {
        CheckTarget(kind, id);
        lock (gate)
        {
            State state = Load();
            Dictionary<string, string> map = kind == "profile" ? state.Profiles : state.Games;
            // An id that is not listed writes nothing and just returns the current list.
            if (map.Remove(id, out string? name))
            {
                try
                {
                    Save(state);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    throw new InvalidOperationException(SaveFailedMessage);
                }
                // The list is saved before the file is deleted, so it never names a deleted
                // picture. A failed delete only leaves an unlisted file behind.
                TryDelete(Path.Combine(folder, name));
            }
            return Describe(state);
        }
    }

    /// <summary>The request taken apart: kind, id and the picture's bytes.</summary>
    public static (string Kind, string Id, byte[] Bytes) SetArgs(JsonElement args)
    {
        Dictionary<string, JsonElement> values = Exactly(args, "kind", "id", "image");
        (string kind, string id) = Target(values);
        if (values["image"].ValueKind != JsonValueKind.String)
        {
            throw new ArgumentException(ArgumentsMessage);
        }
        string text = values["image"].GetString() ?? "";
        // A picture too long to walk is turned away before it is ever decoded.
        if (text.Length > MaxPictureBytes / 3 * 4 + 4)
        {
            // The bound is the base64 length of exactly 8 MiB: 8,388,608 / 3 = 2,796,202, then
            // 2,796,202 × 4 + 4 = 11,184,812.
            throw new InvalidDataException(SizeMessage);
        }
        // Only the plain base64 alphabet, whole groups of four and at most two trailing '=' are
        // accepted. Whitespace, line breaks and an empty string are refused here.
        if (text.Length == 0 || text.Length % 4 != 0 || text.Length - text.TrimEnd('=').Length > 2
            || !text.TrimEnd('=').All(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '+' or '/'))
        {
            throw new ArgumentException(ArgumentsMessage);
        }
        try
        {
            return (kind, id, Convert.FromBase64String(text));
        }
        catch (FormatException)
        {
            throw new ArgumentException(ArgumentsMessage);
        }
    }

    /// <summary>The request taken apart: just the kind and the id.</summary>
    public static (string Kind, string Id) ResetArgs(JsonElement args)
        => Target(Exactly(args, "kind", "id"));

    /// <summary>The list takes nothing at all; anything at all sent with it is turned away.</summary>
    public static void ListArgs(JsonElement args) => Exactly(args);

    private static Dictionary<string, JsonElement> Exactly(JsonElement args, params string[] names)
    {
        if (args.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException(ArgumentsMessage);
        }
        var result = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (JsonProperty property in args.EnumerateObject())
        {
            // A name outside the list and a repeated property name are both refused. A missing
            // name is caught by the count below. With no names given, only an empty object passes.
            if (!names.Contains(property.Name) || !result.TryAdd(property.Name, property.Value))
            {
                throw new ArgumentException(ArgumentsMessage);
            }
        }
        if (result.Count != names.Length)
        {
            throw new ArgumentException(ArgumentsMessage);
        }
        return result;
    }

    private static (string Kind, string Id) Target(Dictionary<string, JsonElement> values)
    {
        if (values["kind"].ValueKind != JsonValueKind.String || values["id"].ValueKind != JsonValueKind.String)
        {
            throw new ArgumentException(ArgumentsMessage);
        }
        string kind;
        string id;
        try
        {
            kind = values["kind"].GetString()!;
            id = values["id"].GetString()!;
        }
        catch (InvalidOperationException)
        {
            throw new ArgumentException(ArgumentsMessage);
        }
        CheckTarget(kind, id);
        return (kind, id);
    }

    private static void CheckTarget(string kind, string id)
    {
        bool valid = kind switch
        {
            "profile" => id is not null && ProfileIdPattern().IsMatch(id),
            "game" => GameIds.IsUniverseId(id),
            _ => false,
        };
        if (!valid)
        {
            throw new ArgumentException(ArgumentsMessage);
        }
    }

    /// <summary>The file's own name, taken from the id's value and the actual bytes.</summary>
    private static string Name(string kind, string id, byte[] bytes, ThumbnailShape shape)
    {
        // A profile id appears only as the first 16 hex digits of its SHA-256 hash. A game id is
        // written as it stands. Example: "profile-" + 16 hex + "-" + 8 hex + ".png" is 37
        // characters.
        string head = kind == "profile" ? "profile-" + HashHex(Encoding.UTF8.GetBytes(id))[..16] : "game-" + id;
        return head + "-" + HashHex(bytes)[..8] + (shape.Jpeg ? ".jpg" : ".png");
    }

    private static string HashHex(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    private State Load()
    {
        var state = new State(new Dictionary<string, string>(StringComparer.Ordinal), new Dictionary<string, string>(StringComparer.Ordinal));
        try
        {
            FileInfo info = new(path);
            // A missing, oversized (over 256 KiB), linked, unreadable or malformed list reads as
            // empty. The next Save then writes only what this call holds.
            if (!info.Exists || info.Length > MaxFileBytes || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return state;
            }
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject root)
            {
                return state;
            }
            Read(root["profiles"], "profile", state.Profiles, MaxProfiles);
            Read(root["games"], "game", state.Games, MaxGames);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return state;
    }

    /// <summary>Reads one group, keeping only ids and file names that match what this store writes.</summary>
    private static void Read(JsonNode? node, string kind, Dictionary<string, string> into, int max)
    {
        if (node is not JsonObject map)
        {
            return;
        }
        foreach ((string key, JsonNode? value) in map)
        {
            // At most max entries are kept, the earliest ones in the file.
            if (into.Count == max)
            {
                return;
            }
            // Only names this store could have written for that very id are kept. So an entry can
            // never point at another id's file or outside the folder.
            if (value is JsonValue scalar && scalar.TryGetValue(out string? name) && (kind == "profile"
                ? ProfileIdPattern().IsMatch(key) && ProfileFile().IsMatch(name!) && name!.StartsWith("profile-" + HashHex(Encoding.UTF8.GetBytes(key))[..16] + "-", StringComparison.Ordinal)
                : GameIds.IsUniverseId(key) && GameFile().IsMatch(name!) && name!.StartsWith("game-" + key + "-", StringComparison.Ordinal)))
            {
                into[key] = name!;
            }
        }
    }

    private void Save(State state)
    {
        JsonObject groups = new()
        {
            ["profiles"] = new JsonObject(state.Profiles.Select(pair => KeyValuePair.Create(pair.Key, (JsonNode?)JsonValue.Create(pair.Value)))),
            ["games"] = new JsonObject(state.Games.Select(pair => KeyValuePair.Create(pair.Key, (JsonNode?)JsonValue.Create(pair.Value)))),
        };
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        WriteFile(path, Encoding.UTF8.GetBytes(groups.ToJsonString()));
    }

    /// <summary>Which of the ids are served under the thumbnails address right now.</summary>
    private Thumbnails Describe(State state)
    {
        // Addresses are made only for entries whose file is present, is not a link and is 1 byte
        // to 2 MiB.
        Dictionary<string, string> Shown(Dictionary<string, string> map) => map
            .Where(pair => Has(pair.Value))
            .ToDictionary(pair => pair.Key, pair => baseUrl + pair.Value, StringComparer.Ordinal);
        return new Thumbnails(Shown(state.Profiles), Shown(state.Games));
    }

    /// <summary>Whether the public folder still holds the file the list names.</summary>
    private bool Has(string name)
    {
        FileInfo info = new(Path.Combine(folder, name));
        return info.Exists && !info.Attributes.HasFlag(FileAttributes.ReparsePoint) && info.Length is > 0 and <= MaxStoredBytes;
    }

    /// <summary>Writes a whole new file and puts it in place at once; an existing one is never half overwritten.</summary>
    private static void WriteFile(string target, byte[] bytes)
    {
        // The temporary file sits in the same folder, so the move is a rename there. Its leading
        // dot and .tmp ending never match the patterns that Read accepts.
        string temporary = Path.Combine(Path.GetDirectoryName(target)!, "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, target, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone, so this only removes what is
            // left when the write or the move fails.
            TryDelete(temporary);
        }
    }

    /// <summary>
    /// GetAttributes throws when the target is missing. Callers check or create the target first.
    /// </summary>
    private static bool IsLink(string target) => File.GetAttributes(target).HasFlag(FileAttributes.ReparsePoint);

    private static void TryDelete(string target)
    {
        try
        {
            if (File.Exists(target))
            {
                File.Delete(target);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    [GeneratedRegex(@"^[A-Za-z0-9_-]{1,100}\z", RegexOptions.CultureInvariant)]
    private static partial Regex ProfileIdPattern();

    [GeneratedRegex(@"^profile-[0-9a-f]{16}-[0-9a-f]{8}\.png\z", RegexOptions.CultureInvariant)]
    private static partial Regex ProfileFile();

    [GeneratedRegex(@"^game-[1-9][0-9]{0,19}-[0-9a-f]{8}\.jpg\z", RegexOptions.CultureInvariant)]
    private static partial Regex GameFile();

    private sealed record State(Dictionary<string, string> Profiles, Dictionary<string, string> Games);
}
