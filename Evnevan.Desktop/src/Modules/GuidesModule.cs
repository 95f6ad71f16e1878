using System.Collections.Frozen;
using System.IO;
using System.Text.Json;
using Evnevan.Core.Guides;
using Evnevan.Desktop.Rpc;

namespace Evnevan.Desktop.Modules;

/// <summary>
/// Exposes the saved-guides surface.
/// </summary>
public sealed class GuidesModule : IRpcModule
{
	/// <summary>
	/// Only these methods get RpcLock.Exclusive from LockFor. Every other guides method gets
	/// RpcLock.None.
	/// </summary>
	private static readonly FrozenSet<string> Writes = new[] { "guides_create", "guides_update", "guides_delete" }
		.ToFrozenSet(StringComparer.Ordinal);

	private readonly HostContext context;

	/// <inheritdoc/>
	public IReadOnlySet<string> Methods { get; } = new[]
		{ "guides_list", "guides_get", "guides_create", "guides_import_trello",
			"guides_refresh", "guides_update", "guides_delete", "guides_suggested" }
		.ToFrozenSet(StringComparer.Ordinal);

	/// <summary>
	/// Creates the module around the server host state.
	/// </summary>
	/// <param name="context">The bounded host state and services.</param>
	public GuidesModule(HostContext context)
	{
		this.context = context;
	}

	/// <summary>
	/// Returns the one shared service instance, creating and registering it on first use.
	/// </summary>
	public static GuidesService Service(HostContext context)
	{
		return context.Shared(host =>
		{
			GuidesService service = new(new GuidesServiceOptions
			{
				DataRoot = host.DataRoot,
				PublicRoot = host.PublicRoot,
				SuggestedPath = Path.Combine(AppContext.BaseDirectory, "www", "guides", "suggested.json"),
			});
			// The shared service outlives any one request, so it is disposed when the host
			// lifetime ends.
			host.Lifetime.Register(service.Dispose);
			return service;
		});
	}

	/// <inheritdoc/>
	public RpcLock LockFor(string method)
	{
		return Writes.Contains(method) ? RpcLock.Exclusive : RpcLock.None;
	}

	/// <inheritdoc/>
	public Task<object?> DispatchAsync(string method, JsonElement args, RpcCall call)
	{
		// The check runs before Service, so an unknown method never creates the shared service.
		if (!Methods.Contains(method))
		{
			throw new ArgumentException("Unsupported application request.");
		}
		GuidesService service = Service(context);
		// The service's own dispatch runs on the thread pool with the call's cancellation token.
		return Task.Run(() => service.DispatchAsync(method, args, call.Cancellation));
	}
}
