using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evnevan.Core;

/// <summary>
/// Evnevan's own workspace: the saved state, the Roblox installations it knows, the profiles it
/// applies to them, the setup backups taken before each change, diagnostics, and the launch plan.
/// Every file lives under the data root. With a fixture root, Roblox installations are read from
/// that folder (it stands in for <c>%LOCALAPPDATA%\Roblox</c>) instead of the machine.
/// </summary>
public sealed partial class CoreService
{
    /// <summary>The workspace file under the data root.</summary>
    public const string StateFile = "workspace.json";
    /// <summary>The largest state <c>save_state</c> takes.</summary>
    public const int MaxStateBytes = 1024 * 1024;
    public const string UnknownRequest = "Unsupported application request.";

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    private readonly string dataRoot;
    private readonly string? fixtureRoot;
    private readonly object gate = new();
    private JsonObject? state;

    public CoreService(string dataRoot, string? fixtureRoot)
    {
        ArgumentException.ThrowIfNullOrEmpty(dataRoot);
        this.dataRoot = Path.GetFullPath(dataRoot);
        this.fixtureRoot = fixtureRoot is null ? null : Path.GetFullPath(fixtureRoot);
    }

    /// <summary>
    /// Runs one request by name. Answers are <see cref="JsonNode"/>s; an unknown name throws
    /// <see cref="ArgumentException"/>.
    /// </summary>
    public Task<object?> ExecuteAsync(string method, JsonElement args) => method switch
    {
        "bootstrap" => Answer(Bootstrap),
        "save_state" => Answer(() => SaveState(args)),
        "preview_profile" => Answer(() => PreviewProfile(args)),
        "apply_profile" => Answer(() => ApplyProfile(args)),
        "preview_reset" => Answer(() => PreviewReset(args)),
        "apply_reset" => Answer(() => ApplyReset(args)),
        "create_snapshot" => Answer(() => CreateSnapshot(args)),
        "delete_snapshot" => Answer(() => DeleteSnapshot(args)),
        "preview_restore" => Answer(() => PreviewRestore(args)),
        "restore_snapshot" => Answer(() => RestoreSnapshot(args)),
        "diagnostics" => Answer(Diagnostics),
        "launch_plan" => Answer(() => LaunchPlan(args)),
        // The packs and the cosmetics they carry (CoreService.Packs.cs).
        "packs_list" or "packs_save" or "packs_delete" or "packs_import" or "packs_export" or "mods_status" =>
            PacksAsync(method, args),
        // The managed Player (CoreService.Player.cs).
        "player_status" or "player_start_check" or "player_start_install" or "player_cancel"
            or "player_select" or "player_repair" => PlayerAsync(method, args),
        _ => throw new ArgumentException(UnknownRequest),
    };

    private static Task<object?> Answer(Func<JsonNode> work) => Task.FromResult<object?>(work());

    /// <summary>A detached copy of the saved workspace state.</summary>
    public JsonNode LoadStateSnapshot()
    {
        lock (gate)
        {
            return State().DeepClone();
        }
    }

    /// <summary>The installation the saved state selects, or null.</summary>
    public string? CurrentInstallationId()
    {
        lock (gate)
        {
            return (string?)State()["preferences"]?["installationId"];
        }
    }

    private JsonNode Bootstrap()
    {
        return new JsonObject
        {
            ["state"] = LoadStateSnapshot(),
            ["installations"] = Installations(),
            ["snapshots"] = SnapshotList(),
            ["system"] = new JsonObject
            {
                ["version"] = typeof(CoreService).Assembly.GetName().Version?.ToString(3),
                ["windows"] = OperatingSystem.IsWindows(),
                ["fixture"] = fixtureRoot is not null,
            },
        };
    }

    private JsonNode SaveState(JsonElement args)
    {
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty("state", out var given)
            || given.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException("The workspace must be an object.");
        }
        if (given.GetRawText().Length > MaxStateBytes)
        {
            throw new ArgumentException("The workspace is too large to save.");
        }
        var next = JsonNode.Parse(given.GetRawText())!.AsObject();
        Workspace.Check(next, FindInstallations().Select(found => found.Id).ToHashSet(StringComparer.Ordinal),
            CurrentInstallationId());
        lock (gate)
        {
            WriteAtomically(Path.Combine(dataRoot, StateFile), JsonSerializer.SerializeToUtf8Bytes(next, Indented));
            state = next;
            return next.DeepClone();
        }
    }

    /// <summary>The saved state, read once; a missing or unreadable file gives the default workspace.</summary>
    private JsonObject State()
    {
        if (state is not null) return state;
        try
        {
            state = JsonNode.Parse(File.ReadAllBytes(Path.Combine(dataRoot, StateFile))) as JsonObject;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            state = null;
        }
        return state ??= Workspace.Default();
    }

    /// <summary>
    /// Writes a whole file or nothing: the bytes go to a temporary name beside it
    /// (<c>name.evnevan-&lt;32 hex&gt;.tmp</c>, which cleanup recognises), then replace it.
    /// </summary>
    internal static void WriteAtomically(string path, ReadOnlySpan<byte> bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".evnevan-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)) + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            File.Delete(temporary);
        }
    }

    private static string Text(JsonElement args, string name)
    {
        if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } text)
        {
            return text;
        }
        throw new ArgumentException("The request needs " + name + ".");
    }

    private static bool IsSafeName(string? name) =>
        name is not null && InputValidation.SafeNameRegex().IsMatch(name)
        && !InputValidation.ReservedDeviceNameRegex().IsMatch(name);
}
