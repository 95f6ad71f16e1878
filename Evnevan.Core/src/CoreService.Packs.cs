using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evnevan.Core.Cosmetics;
using Evnevan.Core.Cosmetics.Sky;

namespace Evnevan.Core;

/// <summary>
/// The packs: the stock pack and the installed <c>.evnevan</c> packs, each a zip of its manifest and
/// the files the manifest names, kept under the data root; and the cosmetic files a profile's mods
/// write from them into an installation.
/// </summary>
public sealed partial class CoreService
{
    /// <summary>The installed packs under the data root, one <c>&lt;id&gt;.evnevan</c> file each.</summary>
    public const string PacksFolder = "Packs";
    public const string PackExtension = ".evnevan";
    /// <summary>The stock pack: built in, never on disk, never deleted.</summary>
    public const string StockPackId = "nebula";
    /// <summary>The largest pack file Evnevan reads.</summary>
    public const int MaxPackBytes = 64 << 20;
    private const string ManifestFile = "manifest.json";
    private const string NotInstalled = "That pack is not installed.";
    /// <summary>Where the font families point once a pack's font is the client's custom font.</summary>
    private const string CustomFontAsset = "rbxasset://fonts/CustomFont.ttf";

    private static readonly PackManifest Stock = new(StockPackId, "Nebula", "Evnevan",
        "Violet on black over the isles. Roblox stays as it ships.",
        PackManifest.NebulaLauncher, new PackRobloxManifest(null!, null!, null!, null!), DateTimeOffset.UnixEpoch);

    /// <summary>A pack's manifest and the bytes of each file it holds, by file name.</summary>
    private sealed record Pack(PackManifest Manifest, IReadOnlyDictionary<string, byte[]> Files);

    /// <summary>A pack that does not read as one is refused with what is wrong with it.</summary>
    private Task<object?> PacksAsync(string method, JsonElement args)
    {
        try
        {
            return method switch
            {
                "packs_list" => Answer(PackList),
                "packs_save" => Answer(() => SavePack(args)),
                "packs_delete" => Answer(() => DeletePack(args)),
                "packs_import" => Answer(() => ImportPack(args)),
                "packs_export" => Answer(() => ExportPack(args)),
                _ => Answer(() => ModsStatus(args)),
            };
        }
        catch (InvalidDataException error)
        {
            throw new ArgumentException(error.Message, error);
        }
    }

    /// <summary>The stock pack, then the installed packs by name.</summary>
    private JsonNode PackList() =>
        new JsonArray(InstalledPacks().Prepend(Stock).Select(manifest => (JsonNode)PackJson(manifest)).ToArray());

    /// <summary>A draft from the page (its files in base64) made into a pack and installed.</summary>
    private JsonNode SavePack(JsonElement args)
    {
        var (manifest, files) = Made(DraftOf(args));
        return Install(manifest, PackBytes(manifest, files));
    }

    /// <summary>A pack file's bytes (base64), checked whole, installed.</summary>
    private JsonNode ImportPack(JsonElement args)
    {
        var bytes = args.ValueKind == JsonValueKind.Object && Base64(args, "data") is { } data
            ? data : throw new ArgumentException("Choose a pack file to import.");
        return Install(ReadPack(bytes).Manifest, bytes);
    }

    /// <summary>Writes a pack file to the path the window chose.</summary>
    private JsonNode ExportPack(JsonElement args)
    {
        var id = Text(args, "id");
        var path = Text(args, "path");
        if (!Path.IsPathFullyQualified(path)) throw new ArgumentException("Choose where to save the pack.");
        var pack = LoadPack(id) ?? throw new ArgumentException(NotInstalled);
        WriteAtomically(path, PackBytes(pack.Manifest, pack.Files));
        return new JsonObject { ["id"] = id, ["path"] = path };
    }

    private JsonNode DeletePack(JsonElement args)
    {
        var id = Text(args, "id");
        if (id == StockPackId) throw new ArgumentException("The stock pack cannot be deleted.");
        if (!IsSafeName(id) || !File.Exists(PackPath(id))) throw new ArgumentException(NotInstalled);
        File.Delete(PackPath(id));
        return PackList();
    }

    private JsonNode Install(PackManifest manifest, byte[] bytes)
    {
        if (manifest.Id == StockPackId) throw new ArgumentException("The stock pack cannot be replaced. Give the pack another id.");
        if (!IsSafeName(manifest.Id)) throw new ArgumentException("That pack id cannot be used.");
        WriteAtomically(PackPath(manifest.Id), bytes);
        return PackJson(manifest);
    }

    /// <summary>How each kind of mod fares in an installation: the selected one unless another is named.</summary>
    private JsonNode ModsStatus(JsonElement args)
    {
        var installation = InstallationOf(args.ValueKind == JsonValueKind.Object && Optional(args, "installationId") is { } id
            ? id : CurrentInstallationId());
        return new JsonObject
        {
            ["installationId"] = installation.Id,
            ["mods"] = new JsonArray(RobloxMods.Kinds.Select(kind =>
            {
                var (status, note) = RobloxMods.Compatibility(kind, Supports(installation.Folder, kind));
                return (JsonNode)new JsonObject
                {
                    ["kind"] = RobloxMods.Key(kind),
                    ["label"] = RobloxMods.Label(kind),
                    ["status"] = status,
                    ["note"] = note,
                };
            }).ToArray()),
        };
    }

    /// <summary>Whether this Roblox version has the folder a kind of mod overlays.</summary>
    private static bool Supports(string installationFolder, ModKind kind) =>
        Directory.Exists(Path.Combine(installationFolder, kind switch
        {
            ModKind.Cursor => Path.GetDirectoryName(RobloxMods.ArrowCursor)!,
            ModKind.DeathSound => Path.GetDirectoryName(RobloxMods.DeathSound)!,
            ModKind.Sky => SkyFaces.Folder,
            _ => RobloxMods.FamiliesFolder,
        }));

    /// <summary>
    /// The files a profile's mod choice writes into an installation: each path relative to the
    /// installation folder (one of the <c>RobloxMods</c> targets) with its bytes. <paramref name="kind"/>
    /// is a profile's mods key (cursor, deathSound, font, sky); <paramref name="choice"/> is its value,
    /// a pack id or, for the sky, a built-in sky. A kind this Roblox version does not have, or a pack
    /// without that kind, writes nothing.
    /// </summary>
    private IEnumerable<KeyValuePair<string, byte[]>> ModFiles(string installationFolder, string kind, string choice)
    {
        var mod = RobloxMods.Kinds.Single(each => RobloxMods.Key(each) == kind);
        if (!Supports(installationFolder, mod)) return [];
        if (mod == ModKind.Sky && SkyCatalog.BuiltInOf(choice) is { } builtIn) return SkyFiles(SkyCatalog.Faces(builtIn));
        var pack = LoadPack(choice)
            ?? throw new ArgumentException($"The pack chosen for the {RobloxMods.Label(mod).ToLowerInvariant()} is not installed.");
        var (roblox, files) = (pack.Manifest.Roblox, pack.Files);
        return mod switch
        {
            ModKind.Cursor when roblox.CursorArrow is not null =>
                [new(RobloxMods.ArrowCursor, files[roblox.CursorArrow]), new(RobloxMods.ArrowFarCursor, files[roblox.CursorFar])],
            ModKind.DeathSound when roblox.DeathSound is not null =>
                File.Exists(Path.Combine(installationFolder, RobloxMods.LegacyDeathSound))
                    ? [new(RobloxMods.DeathSound, files[roblox.DeathSound]), new(RobloxMods.LegacyDeathSound, files[roblox.DeathSound])]
                    : [new(RobloxMods.DeathSound, files[roblox.DeathSound])],
            ModKind.Font when roblox.Font is not null => FontFiles(installationFolder, files[roblox.Font]),
            ModKind.Sky => roblox.Sky switch
            {
                PackBuiltInSky sky => SkyFiles(SkyCatalog.Faces(sky.Sky)),
                PackFacesSky => SkyFiles(SkyFaces.PackFiles.Select(name => files[name]).ToList()),
                _ => [],
            },
            _ => [],
        };
    }

    private static IEnumerable<KeyValuePair<string, byte[]>> SkyFiles(IReadOnlyList<byte[]> faces) =>
        faces.Select((face, index) => new KeyValuePair<string, byte[]>(SkyFaces.Targets[index], face));

    /// <summary>The font as the client's custom font, and every font family of the installation pointed at it.</summary>
    private static IEnumerable<KeyValuePair<string, byte[]>> FontFiles(string installationFolder, byte[] font)
    {
        yield return new(RobloxMods.CustomFont, font);
        var families = new DirectoryInfo(Path.Combine(installationFolder, RobloxMods.FamiliesFolder));
        foreach (var file in families.EnumerateFiles("*.json").Where(file => RobloxMods.IsFamilyName(file.Name))
            .OrderBy(file => file.Name, StringComparer.Ordinal).Take(RobloxMods.MaxFamilies))
        {
            if (FamilyOnCustomFont(File.ReadAllBytes(file.FullName)) is { } family)
                yield return new(RobloxMods.FamiliesFolder + "/" + file.Name, family);
        }
    }

    /// <summary>A font family with each face's asset in the custom font; null when it is no family file.</summary>
    private static byte[]? FamilyOnCustomFont(byte[] json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject family || family["faces"] is not JsonArray faces) return null;
            foreach (var face in faces.OfType<JsonObject>()) face["assetId"] = CustomFontAsset;
            return JsonSerializer.SerializeToUtf8Bytes(family, Indented);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // ---- Pack files ----

    private string PackPath(string id) => Path.Combine(dataRoot, PacksFolder, id + PackExtension);

    /// <summary>The installed packs whose manifest reads and matches their file name, by name.</summary>
    private IEnumerable<PackManifest> InstalledPacks()
    {
        var folder = new DirectoryInfo(Path.Combine(dataRoot, PacksFolder));
        if (!folder.Exists) return [];
        return folder.EnumerateFiles("*" + PackExtension)
            .Select(file => (Id: Path.GetFileNameWithoutExtension(file.Name), Manifest: ManifestOf(file.FullName)))
            .Where(pack => pack.Manifest?.Id == pack.Id && pack.Id != StockPackId)
            .Select(pack => pack.Manifest!)
            .OrderBy(manifest => manifest.Name, StringComparer.CurrentCultureIgnoreCase);
    }

    /// <summary>An installed pack's manifest alone, or null when the file does not read as a pack.</summary>
    private static PackManifest? ManifestOf(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            return zip.GetEntry(ManifestFile) is { Length: <= PackManifest.MaxBytes } entry ? PackManifest.Parse(Content(entry)) : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>The stock pack or an installed pack, checked whole; null when no pack has that id.</summary>
    private Pack? LoadPack(string id)
    {
        if (id == StockPackId) return new Pack(Stock, new Dictionary<string, byte[]>());
        if (!IsSafeName(id) || !File.Exists(PackPath(id))) return null;
        var pack = ReadPack(File.ReadAllBytes(PackPath(id)));
        return pack.Manifest.Id == id ? pack : null;
    }

    /// <summary>
    /// Reads a pack file: only files a pack may hold, each within its cap and of the kind its name
    /// says, and exactly the files its manifest names.
    /// </summary>
    /// <exception cref="InvalidDataException"/>
    private static Pack ReadPack(byte[] bytes)
    {
        if (bytes.Length > MaxPackBytes) throw new InvalidDataException("The pack is larger than 64 MB.");
        ZipArchive zip;
        try
        {
            zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
        }
        catch (InvalidDataException)
        {
            throw new InvalidDataException("This is not a Evnevan pack.");
        }
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        using (zip)
        {
            foreach (var entry in zip.Entries)
            {
                var max = PackAssets.MaxBytes(entry.FullName);
                if (max == 0)
                    throw new InvalidDataException("Packs hold only their manifest, cursor, death sound, font, background and sky files.");
                if (entry.Length > max) throw new InvalidDataException($"The pack's {entry.FullName} is too large.");
                if (!files.TryAdd(entry.FullName, Content(entry)))
                    throw new InvalidDataException($"The pack holds {entry.FullName} twice.");
            }
        }
        if (!files.TryGetValue(ManifestFile, out var json)) throw new InvalidDataException("The pack has no manifest.");
        var manifest = PackManifest.Parse(json);
        var named = Named(manifest);
        if (named.FirstOrDefault(name => !files.ContainsKey(name)) is { } missing)
            throw new InvalidDataException($"The pack is missing {missing}.");
        foreach (var (name, content) in files.Where(file => file.Key != ManifestFile))
        {
            if (!named.Contains(name)) throw new InvalidDataException($"The pack holds {name}, which its manifest does not name.");
            PackAssets.Check(name, content);
        }
        return new Pack(manifest, files);
    }

    private static byte[] Content(ZipArchiveEntry entry)
    {
        try
        {
            using var stream = entry.Open();
            var content = new byte[entry.Length];
            stream.ReadExactly(content);
            return content;
        }
        catch (Exception error) when (error is IOException or InvalidDataException)
        {
            throw new InvalidDataException($"The pack's {entry.FullName} is damaged.");
        }
    }

    /// <summary>The files a manifest names besides itself.</summary>
    private static HashSet<string> Named(PackManifest manifest) =>
        new[]
        {
            manifest.Roblox.CursorArrow, manifest.Roblox.CursorFar, manifest.Roblox.DeathSound, manifest.Roblox.Font,
            (manifest.Launcher.Background as PackImageBackground)?.File,
        }
        .Concat(manifest.Roblox.Sky is PackFacesSky ? SkyFaces.PackFiles : [])
        .OfType<string>()
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>A pack file: the manifest first, then its files by name.</summary>
    private static byte[] PackBytes(PackManifest manifest, IReadOnlyDictionary<string, byte[]> files)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, content) in files.Where(file => file.Key != ManifestFile)
                .OrderBy(file => file.Key, StringComparer.Ordinal)
                .Prepend(new(ManifestFile, manifest.ToJson())))
            {
                using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
                stream.Write(content);
            }
        }
        return buffer.ToArray();
    }

    /// <summary>A pack as the page lists it: its manifest, and whether it is the stock pack.</summary>
    private static JsonObject PackJson(PackManifest manifest)
    {
        var pack = JsonNode.Parse(manifest.ToJson())!.AsObject();
        pack.Remove("format");
        pack.Remove("version");
        pack["builtIn"] = manifest.Id == StockPackId;
        return pack;
    }

    // ---- Drafts ----

    /// <summary>A draft from the page: its text and colors, with its files in base64.</summary>
    private static PackDraftData DraftOf(JsonElement args)
    {
        if (args.ValueKind != JsonValueKind.Object) throw new ArgumentException("A pack draft must be an object.");
        var palette = Member(args, "palette");
        return new PackDraftData(
            Optional(args, "id") ?? "pack-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6)),
            Text(args, "name"),
            Optional(args, "description") ?? "",
            new PackPalette(Optional(palette, "accent"), Optional(palette, "base"), Number(palette, "tint")),
            BackgroundOf(Member(args, "background")),
            Optional(args, "uiFont"),
            Optional(args, "sounds"),
            Base64(args, "cursorArrow"),
            Base64(args, "cursorFar"),
            Base64(args, "deathSound"),
            Base64(args, "font"),
            args.TryGetProperty("sky", out var sky) && sky.ValueKind != JsonValueKind.Null ? SkyOf(sky) : null);
    }

    private static DraftBackground BackgroundOf(JsonElement background) => Optional(background, "kind") switch
    {
        "scene" => new DraftSceneBackground(Text(background, "scene"),
            background.TryGetProperty("options", out var options) ? PackSceneOptions.Read(options) : null),
        "image" => new DraftImageBackground(Base64(background, "picture") ?? throw new ArgumentException("Choose a background picture."),
            Number(background, "blur"), Number(background, "dim")),
        "solid" => new DraftSolidBackground(Text(background, "color")),
        _ => throw new ArgumentException("The background kind must be scene, image or solid."),
    };

    private static DraftSky SkyOf(JsonElement sky) => (sky.ValueKind == JsonValueKind.Object ? Optional(sky, "kind") : null) switch
    {
        "none" => new DraftSkyNone(),
        "builtIn" => new DraftSkyBuiltIn(Text(sky, "sky")),
        "faces" when sky.TryGetProperty("faces", out var faces) && faces.ValueKind == JsonValueKind.Array
            && faces.GetArrayLength() == SkyFaces.Names.Count =>
            new DraftSkyFaces(faces.EnumerateArray().Select(face => Base64(face)).ToList()),
        "faces" => throw new ArgumentException("A sky needs a picture for each of its six faces."),
        _ => throw new ArgumentException("The sky kind must be none, builtIn or faces."),
    };

    /// <summary>Checks a draft's files and makes the pack it describes.</summary>
    private static (PackManifest Manifest, Dictionary<string, byte[]> Files) Made(PackDraftData draft)
    {
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        string Add(string name, byte[] bytes)
        {
            files[name] = bytes;
            return name;
        }
        string? Has(string name) => files.ContainsKey(name) ? name : null;

        if (draft.CursorArrow is { } arrow)
        {
            PackAssets.Cursor(arrow);
            Add(PackManifest.CursorArrowFile, arrow);
        }
        if (draft.CursorFar is { } far)
        {
            PackAssets.Cursor(far);
            Add(PackManifest.CursorFarFile, far);
        }
        if (draft.DeathSound is { } ogg)
        {
            PackAssets.DeathSound(ogg);
            Add(PackManifest.DeathSoundFile, ogg);
        }
        var font = draft.Font is { } fontBytes ? Add(PackAssets.Font(fontBytes), fontBytes) : null;
        PackBackground background = draft.Background switch
        {
            DraftImageBackground image => new PackImageBackground(Add(PackAssets.Background(image.Picture), image.Picture), image.Blur, image.Dim),
            DraftSolidBackground solid => new PackSolidBackground(solid.Color),
            DraftSceneBackground scene => new PackSceneBackground(scene.Scene, scene.Options),
            _ => throw new ArgumentException("The background kind must be scene, image or solid."),
        };
        if (draft.Sky is DraftSkyFaces { Faces: var pictures })
        {
            for (var i = 0; i < pictures.Count; i++)
                Add(SkyFaces.PackFiles[i], SkyTexture.Encode(PackAssets.SkyPicture(pictures[i])));
        }
        PackSky? sky = draft.Sky switch
        {
            DraftSkyBuiltIn builtIn => new PackBuiltInSky(builtIn.Sky),
            DraftSkyFaces => new PackFacesSky(),
            _ => null,
        };
        var launcher = new PackLauncherManifest(draft.Palette, background,
            draft.UiFont ?? PackManifest.NebulaLauncher.Font, draft.Sounds ?? PackManifest.NebulaLauncher.Sounds);
        var roblox = new PackRobloxManifest(Has(PackManifest.CursorArrowFile)!, Has(PackManifest.CursorFarFile)!,
            Has(PackManifest.DeathSoundFile)!, font!, sky);
        return (new PackManifest(draft.Id, draft.Name, "", draft.Description, launcher, roblox, DateTimeOffset.UtcNow), files);
    }

    private static JsonElement Member(JsonElement args, string name) =>
        args.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object
            ? value : throw new ArgumentException("The pack draft needs " + name + ".");

    private static double Number(JsonElement args, string name) =>
        args.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number)
            ? number : throw new ArgumentException("The pack's " + name + " must be a number.");

    /// <summary>A file sent as base64; null when the field is absent or null.</summary>
    private static byte[]? Base64(JsonElement args, string name) =>
        args.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? Base64(value) : null;

    private static byte[] Base64(JsonElement value) =>
        value.ValueKind == JsonValueKind.String && value.TryGetBytesFromBase64(out var bytes)
            ? bytes : throw new ArgumentException("A file of the pack was not sent whole.");
}
