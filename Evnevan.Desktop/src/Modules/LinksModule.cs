/*
 * Serves four argument-free RPC methods that report, register or unregister this installation's
 * link handling, or open the Windows Default Apps page. Every call goes through one
 * ProtocolRegistration built in the constructor. DispatchAsync checks the method name and the
 * arguments before routing. Results are computed synchronously and returned as completed tasks.
 */
using System.Collections.Frozen;
using System.Diagnostics;
using System.Text.Json;
using Evnevan.Desktop.Rpc;

namespace Evnevan.Desktop.Modules;

/// <summary>Native Windows links and Default Apps control.</summary>
public sealed class LinksModule : IRpcModule
{
    private readonly ProtocolRegistration registration;
    /// <summary>Creates native links control.</summary>
    public LinksModule(HostContext context)
    {
        Methods = new[] { "default_apps_status", "register_default_apps", "unregister_default_apps", "open_default_apps" }
            .ToFrozenSet(StringComparer.Ordinal);
        registration = ProtocolRegistration.ForCurrentInstallation(context.Core.HasVerifiedManagedSelection);
    }

    /// <inheritdoc/>
    public IReadOnlySet<string> Methods { get; }

    /// <inheritdoc/>
    public RpcLock LockFor(string method)
    {
        // Every method here takes the exclusive lock, status queries included.
        return RpcLock.Exclusive;
    }

    /// <inheritdoc/>
    public Task<object?> DispatchAsync(string method, JsonElement args, RpcCall call)
    {
        if (!Methods.Contains(method))
        {
            throw new ArgumentException("Unsupported application request.");
        }
        // Null, arrays and objects with any property are rejected; only an empty object passes.
        if (
            args.ValueKind != JsonValueKind.Object
            || args.EnumerateObject().Any()
        )
        {
            throw new ArgumentException("This desktop action does not accept arguments.");
        }
        // The default arm handles open_default_apps, since unknown names were already rejected.
        object result = method switch
        {
            "default_apps_status" => registration.QueryStatus(),
            "register_default_apps" => registration.RegisterCandidate(),
            "unregister_default_apps" => registration.UnregisterCandidate(),
            _ => OpenDefaultApps(),
        };
        return Task.FromResult<object?>(result);
    }

    private object OpenDefaultApps()
    {
        // Settings only open once registration reports the app as registered.
        if (!registration.QueryStatus().Registered)
        {
            throw new InvalidOperationException(
                "Register this installed Evnevan Player before opening its Default Apps choice.");
        }
        ProcessStartInfo open = new()
        {
            FileName = "ms-settings:defaultapps?registeredAppUser=Evnevan%20Player",
            UseShellExecute = true,
        };
        // The using disposes the process handle at once without waiting for the window, and also
        // accepts a null result from a shell launch.
        using (Process.Start(open)) { }
        return new { message = "Windows Default Apps opened. Choose Evnevan Player for each Roblox link type there." };
    }
}
