using System.Collections.Frozen;
using System.Diagnostics;
using System.Text.Json;
using Evnevan.Core.Social;
using Evnevan.Desktop.Rpc;

namespace Evnevan.Desktop.Modules;

/// <summary>
/// The desktop shell's Evnevan Pro wire. The requests are answered by
/// <see cref="SocialService"/>; the desktop opens Stripe's pages in the browser.
/// </summary>
public sealed class BillingModule : IRpcModule
{
    private readonly HostContext context;

    public BillingModule(HostContext context) => this.context = context;

    public IReadOnlySet<string> Methods => SocialService.BillingMethods;

    public RpcLock LockFor(string method) => RpcLock.None;

    public Task<object?> DispatchAsync(string method, JsonElement args, RpcCall call)
    {
        // This is checked before the service lookup, so an unknown method fails even when billing
        // is unavailable.
        if (!SocialService.BillingMethods.Contains(method))
        {
            throw new ArgumentException("Unsupported application request.");
        }

        // Without a social service, billing answers as unavailable. Under
        // the fixture nothing is opened in the browser.
        var service = SocialModule.Service(this.context);
        if (service is null)
        {
            return SocialService.BillingUnavailableAsync(method, args);
        }

        // A null opener means the service is given no way to open a page.
        var open = this.context.FixtureMode ? null : (Action<Uri>)OpenStripe;
        return Task.Run(
            async Task<object?> () => await service.DispatchBillingAsync(method, args, open, call.Cancellation));
    }

    /// <summary>
    /// Whether the account paid for Evnevan Pro; false without a social service.
    /// </summary>
    public static async Task<bool> IsProAsync(HostContext context, CancellationToken cancellation) =>
        SocialModule.Service(context) is { } service && await service.IsProAsync(cancellation);

    /// <summary>Open Stripe's own checkout or portal, and nothing else.</summary>
    private static void OpenStripe(Uri uri)
    {
        // Both checks run on the address exactly as given, not on a normalized form.
        var address = uri.OriginalString;
        if (!SocialJson.IsStripeAddress(address, "checkout.stripe.com") &&
            !SocialJson.IsStripeAddress(address, "billing.stripe.com"))
        {
            throw new InvalidOperationException("Only Stripe's own pages open for Evnevan Pro.");
        }

        // Shell execute hands a web address to the default browser; without it the address would
        // be started as a program.
        ProcessStartInfo info = new(address)
        {
            UseShellExecute = true,
        };
        // This disposes only the returned handle; Start may return null, which using allows.
        using var opened = Process.Start(info);
    }
}
