using System.Collections.Frozen;
using System.Text.Json;
using Evnevan.Core.Games;
using Evnevan.Core.Market;
using Evnevan.Desktop.Rpc;

namespace Evnevan.Desktop.Modules;

/// <summary>
/// Exposes marketplace search, item detail, group detail, and the groups behind a browse.
/// </summary>
public sealed class MarketModule : IRpcModule
{
	/// <summary>
	/// The message for a group request that is not one group.
	/// </summary>
	public const string GroupMessage = "Send the id of one group.";
	private readonly HostContext context;

	/// <inheritdoc/>
	public IReadOnlySet<string> Methods { get; } = new[]
	    { "market_search", "market_item", "groups_get", "groups_for_games" }.ToFrozenSet(StringComparer.Ordinal);

	/// <summary>
	/// Creates the module around the server host state.
	/// </summary>
	/// <param name="context">The bounded host state and services.</param>
	public MarketModule(HostContext context)
	{
		this.context = context;
	}

	/// <summary>
	/// Returns the one shared service, creating it on first use.
	/// </summary>
	public static MarketService Service(HostContext context)
	{
		return context.Shared(CreateService);
	}

	/// <summary>
	/// Returns the one shared group service, creating it on first use.
	/// </summary>
	public static GroupService Groups(HostContext context)
	{
		return context.Shared(CreateGroups);
	}

	/// <summary>
	/// In fixture mode no client is created and null is returned. In live mode one shared client is
	/// created and disposed with the host.
	/// </summary>
	private static RobloxMarketApi Api(HostContext context)
	{
		if (!GamesModule.Live(context))
		{
			return null;
		}
		return context.Shared(host =>
		{
			RobloxMarketApi api = RobloxMarketApi.CreateDefault(GamesModule.ProductVersion());
			host.Lifetime.Register(api.Dispose);
			return api;
		});
	}

	private static MarketService CreateService(HostContext context)
	{
		MarketImages images = new MarketImages(context.PublicRoot, "https://evnevan-cache.example/");
		MarketService service = new MarketService(Api(context), images, context.Lifetime);
		// Image arrivals are forwarded to open channels as "market_images" events.
		service.ImagesChanged += landed => context.Events.Post("market_images", new { landed });
		return service;
	}

	private static GroupService CreateGroups(HostContext context)
	{
		// The group service depends on the shared market service, so the first group request also
		// creates the market service if it does not exist yet.
		GroupService service = new GroupService(Api(context), Service(context), context.Lifetime);
		service.Changed += groupIds => context.Events.Post("groups", new { groupIds });
		return service;
	}

	/// <inheritdoc/>
	public RpcLock LockFor(string method)
	{
		return RpcLock.None;
	}

	/// <inheritdoc/>
	public async Task<object?> DispatchAsync(string method, JsonElement args, RpcCall call)
	{
		switch (method)
		{
			case "market_search":
				{
					// Arguments are parsed before Task.Run, so invalid input fails without
					// creating or touching a shared service.
					MarketQuery query = MarketRules.QueryFrom(args);
					return await Task.Run(() => Service(context).Search(query, call.Cancellation));
				}
			case "market_item":
				{
					(string itemType, string id) = MarketRules.ItemFrom(args);
					return await Task.Run(() => Service(context).Item(itemType, id, call.Cancellation));
				}
			case "groups_get":
				{
					string groupId = GroupFrom(args);
					return await Task.Run(() => Groups(context).Get(groupId, call.Cancellation));
				}
			case "groups_for_games":
				{
					IReadOnlyList<string> universeIds = UniversesFrom(args);
					return await Task.Run(() => Groups(context).ForGames(universeIds, call.Cancellation));
				}
			default:
				throw new ArgumentException("Unsupported application request.");
		}
	}

	private static string GroupFrom(JsonElement args)
	{
		// Accepts only an object with exactly one string "groupId" that passes MarketRules.IsId.
		if (
			args.ValueKind != JsonValueKind.Object
			|| args.EnumerateObject().Count() != 1
			|| !args.TryGetProperty("groupId", out JsonElement value)
			|| value.ValueKind != JsonValueKind.String
			|| !MarketRules.IsId(value.GetString())
		)
		{
			throw new ArgumentException(GroupMessage);
		}
		// Non-null because the checks above passed.
		return value.GetString()!;
	}

	private static IReadOnlyList<string> UniversesFrom(JsonElement args)
	{
		// The length is checked before any entry is read, so more than 100 entries fail without a
		// scan. An empty list passes, and duplicates are kept as sent.
		if (
			args.ValueKind != JsonValueKind.Object
			|| args.EnumerateObject().Count() != 1
			|| !args.TryGetProperty("universeIds", out JsonElement value)
			|| value.ValueKind != JsonValueKind.Array
			|| value.GetArrayLength() > GroupService.MaxUniverses
		)
		{
			throw new ArgumentException("Send a list of at most 100 universe ids.");
		}
		List<string> universeIds = new List<string>();
		foreach (JsonElement entry in value.EnumerateArray())
		{
			// One non-string or malformed entry fails the whole list, with the same message as an
			// over-long list.
			if (entry.ValueKind != JsonValueKind.String || !GameIds.IsUniverseId(entry.GetString()))
			{
				throw new ArgumentException("Send a list of at most 100 universe ids.");
			}
			universeIds.Add(entry.GetString()!);
		}
		return universeIds;
	}
}
