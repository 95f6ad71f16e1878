using System.Collections.Frozen;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Evnevan.Core;
using Evnevan.Core.Servers;
using Evnevan.Desktop.Rpc;
using Evnevan.Desktop.Shell;
using Evnevan.Update;

namespace Evnevan.Desktop.Modules;

/// <summary>
/// Evnevan's own state, diagnostics, profiles, snapshots, and the launch that
/// opens the selected Player.
/// </summary>
public sealed class CoreModule(HostContext context) : IRpcModule
{
    internal const string LaunchArgsMessage = "A launch takes an installationId, a profileId and an optional placeId or privateServerId only.";
    internal const string StartFailedMessage = "Roblox could not start. Repair the Player in Settings, or choose another Player.";
    internal const string OwnPlaceMessage = "A private server joins its own place.";
    internal const string UnjoinableMessage = "Evnevan could not prepare that server's join link. Add the server again.";

    private readonly HostContext context = context;
    private readonly ProtocolRegistration protocolRegistration =
        ProtocolRegistration.ForCurrentInstallation(context.Core.HasVerifiedManagedSelection);

    public IReadOnlySet<string> Methods { get; } = new[]
    {
        "bootstrap", "save_state",
        "preview_profile", "apply_profile",
        "preview_reset", "apply_reset",
        "create_snapshot", "delete_snapshot", "preview_restore", "restore_snapshot",
        "diagnostics",
        "launch",
    }.ToFrozenSet(StringComparer.Ordinal);

    public RpcLock LockFor(string method) => RpcLock.Exclusive;

    /// <summary>
    /// Only bootstrap, save_state and launch get host-side handling here. Every other listed method
    /// goes to the core on the thread pool, and a name outside Methods is refused.
    /// </summary>
    public Task<object?> DispatchAsync(string method, JsonElement args, RpcCall call) => method switch
    {
        "bootstrap" => BootstrapAsync(args),
        "save_state" => SaveStateAsync(args),
        "launch" => LaunchAsync(args, call),
        _ when Methods.Contains(method) => Task.Run(
            () => context.Core.ExecuteAsync(method, args)),
        _ => throw new ArgumentException("Unsupported application request."),
    };

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The workspace as the core reads it, plus the Roblox link handler and
    /// which optional services this build has configured.
    /// </summary>
    private async Task<object?> BootstrapAsync(JsonElement args)
    {
        var answer = (await Task.Run(() => context.Core.ExecuteAsync("bootstrap", args)))
            as JsonObject
            ?? throw new InvalidOperationException("Evnevan could not read its workspace.");
        // The link handler is reported only when the core's answer carries a "system" object.
        // Otherwise the answer passes through without it.
        if (answer["system"] is JsonObject system)
        {
            // The reader is shared per host. In fixture mode its source always yields null, so the
            // real registration is never read.
            system["linkHandler"] = context.Shared(_ => new RobloxLinkReader(context.FixtureMode
                ? () => null
                : protocolRegistration.RobloxPlayerHandler)).Read();
        }
        answer["services"] = new JsonObject
        {
            ["social"] = context.Services.SocialConfigured,
            ["discord"] = context.Services.DiscordClientId is not null,
            ["updates"] = context.Updates() is { } u && u.Status().Phase is not AppUpdatePhase.Unsupported,
            ["sponsors"] = context.Services.ApiOrigin is not null,
        };
        return answer;
    }

    /// <summary>
    /// Switching away from the current installation is refused while Windows
    /// still sends Roblox links to Evnevan and the new choice could not take them.
    /// </summary>
    private async Task<object?> SaveStateAsync(JsonElement args)
    {
        // GetProperty throws when state, preferences or installationId is missing, and GetString
        // throws for any kind other than string or null.
        var installationId = args.GetProperty("state").GetProperty("preferences")
            .GetProperty("installationId").GetString();
        // The registration is consulted only when the selection changes. Re-saving the current
        // installation skips the check.
        if (installationId != context.Core.CurrentInstallationId())
        {
            var status = protocolRegistration.QueryStatus();
            if (!HostPolicy.CanSelectInstallation(installationId, status.Registered, status.RobloxDefault,
                status.RobloxPlayerDefault, status.DefaultStatusKnown, context.Core.IsVerifiedManagedInstallationId))
            {
                throw new InvalidOperationException("Choose another app for Roblox links in Windows Default Apps, then turn off Open Roblox's Play button in Evnevan in Settings, before switching away from the Evnevan-managed Player.");
            }
        }
        var after = await Task.Run(() => context.Core.ExecuteAsync("save_state", args));
        // This is raised only after the core save returned, so a failed save raises nothing.
        context.RaiseStateSaved();
        return after;
    }

    private async Task<object?> LaunchAsync(JsonElement args, RpcCall call)
    {
        var installationId = args.ValueKind == JsonValueKind.Object
            && args.TryGetProperty("installationId", out var id)
            && id.ValueKind == JsonValueKind.String ? id.GetString() : null;

        // The arguments are checked and the saved server is looked up before the pre-launch check
        // and the plan run.
        var server = await Task.Run(() => SavedServer(args));
        await context.Core.CheckBeforeDesktopLaunchAsync(installationId, call.Cancellation);
        // With a saved server, the plan is asked for under that server's place, and any other
        // field is dropped.
        var request = server is null ? args : PlaceArgs(args, server.PlaceId);
        var plan = await Task.Run(() => context.Core.ExecuteAsync(
            "launch_plan", request));
        var startInfo = StartInfo(JsonSerializer.SerializeToElement(plan, Json), server);
        var shell = startInfo.UseShellExecute;

        var presence = Shell.RobloxPresenceHost.For(context);
        // Presence hears of the launch before Start. Any start failure reports LaunchFailed before
        // the exception leaves.
        presence.Launched();
        int? pid;
        try { pid = Shell.RobloxStarter.For(context).Start(startInfo); }
        catch (Exception exception)
        {
            presence.LaunchFailed();
            // Only these three start failures become the repair message. Any other exception
            // propagates unchanged.
            if (exception is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
            {
                throw new InvalidOperationException(StartFailedMessage);
            }
            throw;
        }
        // The join is recorded only after Start returned without throwing.
        if (server is not null)
        {
            await Task.Run(() => MarkJoined(server.Id));
        }

        // The place the launch was given; a saved server names its own place.
        var placeId = server?.PlaceId
            ?? (args.TryGetProperty("placeId", out var p) && p.ValueKind == JsonValueKind.String
                ? p.GetString() : null);

        // What happens to Evnevan now the game has opened: close, minimize, or move
        // to the tray.
        var after = await Task.Run(() => WindowLifecycle.LaunchAfter(context.Core));
        AfterLaunch(after, context.Window);

        // Housekeeping runs off the RPC reply, and only when a process was reported.
        if (pid is not null)
        {
            // This is not awaited. PruneAfterLaunch catches every exception, so the discarded task
            // never faults.
            _ = Task.Run(() => PruneAfterLaunch(installationId));
        }

        // pid may be null, for example after a shell handoff reports no process. The reply is
        // still a success.
        return new
        {
            message = shell
                ? "Launch handed to your registered Roblox handler. Joining is managed by Roblox."
                : "Started the selected Roblox Player. Evnevan does not replace Roblox's updater.",
            pid,
            placeId,
        };
    }

    /// <summary>
    /// Launch has its own small argument contract rather than reusing the save
    /// contract: a saved server joins by id, and no other field is accepted here.
    /// </summary>
    private PrivateServerJoin? SavedServer(JsonElement args)
    {
        // Without privateServerId this is a plain launch. The key check below is skipped and the
        // arguments go on unchanged.
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty("privateServerId", out var idElement))
        {
            return null;
        }
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in args.EnumerateObject())
        {
            // Duplicate names are refused as well as unknown ones. EnumerateObject yields each
            // repeat, while TryGetProperty would see only one of them.
            if (property.Name is not ("installationId" or "profileId" or "placeId" or "privateServerId")
                || !names.Add(property.Name))
            {
                throw new ArgumentException(LaunchArgsMessage);
            }
        }
        if (idElement.ValueKind != JsonValueKind.String || !PrivateServers.IsServerId(idElement.GetString()))
        {
            throw new ArgumentException("That server is no longer saved.");
        }
        var server = ServersModule.Service(context).Join(idElement.GetString()!);
        // A given placeId must equal the server's place string exactly. A number or a differently
        // written id is refused.
        if (args.TryGetProperty("placeId", out var place)
            && (place.ValueKind != JsonValueKind.String || place.GetString() != server.PlaceId))
        {
            throw new ArgumentException(OwnPlaceMessage);
        }
        return server;
    }

    /// <summary>A plan taken under the server's place, so the result stays one place.</summary>
    private static JsonElement PlaceArgs(JsonElement args, string placeId)
    {
        // Only installationId and profileId are copied. placeId is then overwritten and
        // privateServerId is left out.
        var node = new JsonObject();
        foreach (var property in args.EnumerateObject())
        {
            if (property.Name is "installationId" or "profileId")
            {
                // Copied through its raw text, so a value of any JSON kind passes through as sent.
                node[property.Name] = JsonNode.Parse(property.Value.GetRawText());
            }
        }
        node["placeId"] = placeId;
        return JsonSerializer.SerializeToElement(node, Json);
    }

    /// <summary>
    /// Validates the launch plan: a shell launch must be a Roblox link, and a
    /// direct launch must name an existing, fully qualified RobloxPlayerBeta.exe.
    /// </summary>
    internal static ProcessStartInfo StartInfo(JsonElement plan, PrivateServerJoin? server = null)
    {
        var executable = plan.GetProperty("executable").GetString() ?? "";
        var useShellExecute = plan.GetProperty("useShellExecute").GetBoolean();
        // A shell launch never reads "arguments". The plan may omit it.
        var arguments = useShellExecute
            ? new List<string>()
            : plan.GetProperty("arguments").EnumerateArray().Select(argument => argument.GetString() ?? "").ToList();

        if (server is not null)
        {
            const string prefix = "roblox://placeId=";
            // The plan must name exactly the server's place; the saved join link
            // then replaces it.
            if (!HostPolicy.IsPrivateServerJoinUri(server.Uri)
                || (useShellExecute ? executable != prefix + server.PlaceId
                    : arguments is not [{ } alone] || alone != prefix + server.PlaceId))
            {
                throw new ArgumentException(UnjoinableMessage);
            }
            if (useShellExecute)
            {
                executable = server.Uri;
            }
            else
            {
                arguments = [server.Uri];
            }
        }

        // After substitution, a server launch must pass the join-link check rather than the
        // general place-link check.
        if (useShellExecute && !(server is null
            ? HostPolicy.IsRobloxLaunchUri(executable)
            : HostPolicy.IsPrivateServerJoinUri(executable)))
        {
            throw new ArgumentException("The launch address is not a valid Roblox place link.");
        }
        // The file must exist when this runs. The name match ignores case, so
        // "robloxplayerbeta.exe" passes.
        if (!useShellExecute && (!Path.IsPathFullyQualified(executable) || !File.Exists(executable) || !Path.GetFileName(executable).Equals(CoreService.PlayerExecutable, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("The selected Roblox installation cannot be launched. Refresh installation discovery.");
        }

        var startInfo = new ProcessStartInfo(executable) { UseShellExecute = useShellExecute };
        if (!useShellExecute)
        {
            // This is never null here, because the path was checked as fully qualified.
            startInfo.WorkingDirectory = Path.GetDirectoryName(executable)!;
            foreach (var argument in arguments)
            {
                // ArgumentList quotes each entry on its own, so a join link stays one argument
                // whatever it contains.
                startInfo.ArgumentList.Add(argument);
            }
        }
        return startInfo;
    }

    /// <summary>
    /// Recorded only after the handoff: this names an intent, not a confirmation
    /// that Roblox joined. A vanished server is no reason to fail a launch.
    /// </summary>
    private void MarkJoined(string id)
    {
        // Only ServersException is contained. Any other failure leaves the launch after the game
        // has already started.
        try { ServersModule.Service(context).Joined(id); }
        catch (ServersException) { }
    }

    /// <summary>
    /// Launch housekeeping must never turn a successful handoff into a bridge
    /// failure.
    /// </summary>
    private void PruneAfterLaunch(string? installationId)
    {
        try
        {
            context.Core.PruneManagedPlayers(installationId);
        }
        catch (Exception)
        {
            // Installation repair/refresh reports its own warnings.
        }
    }

    /// <remarks>
    /// An unknown value changes nothing.
    /// </remarks>
    internal static void AfterLaunch(string? after, IMainWindowHost window)
    {
        // The match is ordinal and case-sensitive, and null falls through like any unknown value.
        switch (after)
        {
            case "close": window.RequestClose(); break;
            case "minimize": window.Minimize(); break;
            case "tray": window.HideToTray(); break;
        }
    }
}
