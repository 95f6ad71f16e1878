/*
 * Answers two RPC requests against one sponsor service, which it gets through context.Shared with
 * Create as the factory. sponsor_get needs an empty object and runs the service's fetch on a
 * thread-pool thread with the call's cancellation. sponsor_open needs exactly one string id and
 * returns whether the open succeeded.
 */
using System.Collections.Frozen;
using System.Text.Json;
using Evnevan.Core.Sponsors;
using Evnevan.Desktop.Rpc;

namespace Evnevan.Desktop.Modules;

// The sponsor slot: a read of the current sponsor, and an open by its id.
public sealed class SponsorModule(HostContext context) : IRpcModule
{
    public IReadOnlySet<string> Methods { get; } = FrozenSet.ToFrozenSet<string>(
        ["sponsor_get", "sponsor_open"], StringComparer.Ordinal);

    /// <summary>
    /// No request here takes an RPC lock.
    /// </summary>
    public RpcLock LockFor(string method) => RpcLock.None;

    public static SponsorService Service(HostContext context) => context.Shared(Create);

    private static SponsorService Create(HostContext context)
    {
        var origin = context.Services.ApiOrigin;
        // With no API origin the service gets no API client; the user agent is "Evnevan/" plus the
        // product version. In fixture mode no browser opener is passed.
        var service = new SponsorService(origin is null ? null : new SponsorApi(
            origin,
            SponsorApi.CreateHandler(),
            string.Concat("Evnevan/", GamesModule.ProductVersion()),
            default),
            context.PublicRoot,
            "https://evnevan-cache.example/",
            context.FixtureMode ? null : OpenInBrowser,
            null,
            null);
        // Dispose is registered so the service's cleanup follows the host lifetime.
        context.Lifetime.Register(service.Dispose);
        return service;
    }

    public async Task<object?> DispatchAsync(string method, JsonElement args, RpcCall call)
    {
        switch (method)
        {
            case "sponsor_get":
                // Only an empty JSON object passes, so null, arrays or any property raise the
                // no-arguments error.
                if (args.ValueKind != JsonValueKind.Object || args.EnumerateObject().Any())
                    throw new ArgumentException(StatsModule.NoArgumentsMessage);
                return await Task.Run(() => Service(context).GetAsync(call.Cancellation));
            case "sponsor_open":
                return new { opened = Service(context).Open(IdFrom(args)) };
            default:
                throw new ArgumentException("Unsupported application request.");
        }
    }

    private static string IdFrom(JsonElement args)
    {
        // For example, {"id":"a","x":1} fails the count check.
        if (args.ValueKind != JsonValueKind.Object || args.EnumerateObject().Count() != 1 ||
            !args.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String)
            throw new ArgumentException("Send the id of the sponsor to open.");
        return id.GetString() ?? "";
    }

    // Only https addresses that pass the sponsor rules open in the browser.
    private static void OpenInBrowser(Uri uri)
    {
        if (uri.Scheme != Uri.UriSchemeHttps || !SponsorRules.IsAsWritten(uri))
            throw new InvalidOperationException("Only https addresses open from the sponsor slot.");
        // UseShellExecute hands the address to the system's default handler, and any returned
        // process handle is disposed at once.
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(uri.OriginalString) { UseShellExecute = true })?.Dispose();
    }
}
