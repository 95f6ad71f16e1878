using System.Collections.Frozen;
using System.Text.Json;
using Evnevan.Desktop.Rpc;
using Evnevan.Desktop.Shell;

namespace Evnevan.Desktop.Modules;

/// <summary>The notification choices, each an opt in.</summary>
public sealed record NotificationSettings(bool FriendActivity, bool GameUpdates, bool ServerJoin = true)
{
    /// <summary>What a fresh install does before anyone chooses: every alert is on.</summary>
    public static readonly NotificationSettings Default = new(true, true, true);
}

/// <summary>
/// Exposes the notification settings and starts the background notification watch.
/// </summary>
public sealed class NotificationsModule : IRpcModule
{
	/// <summary>
	/// The message for a get that takes arguments.
	/// </summary>
	public const string NoArgumentsMessage = "This desktop action does not accept arguments.";
	/// <summary>
	/// The message for a set that sends an incomplete or mistyped object.
	/// </summary>
	public const string WrongArgumentsMessage = "Send every notification setting, each on or off.";
	private readonly HostContext context;

	/// <inheritdoc/>
	public IReadOnlySet<string> Methods { get; } = new[] { "notifications_get", "notifications_set" }
		.ToFrozenSet(StringComparer.Ordinal);

	/// <summary>
	/// Creates the module and starts the notification watch with the host.
	/// </summary>
	public NotificationsModule(HostContext context)
	{
		this.context = context;
		// Creating the service here starts the background watch when the module is built, not on
		// the first request.
		Service(context);
	}

	/// <summary>
	/// Returns the one shared service, creating it on first use.
	/// </summary>
	public static DesktopNotifications Service(HostContext context)
	{
		return context.Shared(Create);
	}

	/// <inheritdoc/>
	public RpcLock LockFor(string method)
	{
		return RpcLock.None;
	}

	/// <inheritdoc/>
	public Task<object?> DispatchAsync(string method, JsonElement args, RpcCall call)
	{
		switch (method)
		{
			case "notifications_get":
				// A get accepts only an empty object.
				if (args.ValueKind != JsonValueKind.Object || args.EnumerateObject().Any())
				{
					throw new ArgumentException(NoArgumentsMessage);
				}
				return Task.Run<object?>(() => Service(context).Settings);
			case "notifications_set":
				NotificationSettings settings = SettingsFrom(args);
				return Task.Run<object?>(() => Service(context).Set(settings));
			default:
				throw new ArgumentException("Unsupported application request.");
		}
	}

	internal static NotificationSettings SettingsFrom(JsonElement args)
	{
		// Exactly one "settings" property is required. Its contents are checked by Read, and a
		// null result counts as invalid.
		if (
			args.ValueKind != JsonValueKind.Object
			|| args.EnumerateObject().Count() != 1
			|| !args.TryGetProperty("settings", out JsonElement value)
		)
		{
			throw new ArgumentException(WrongArgumentsMessage);
		}
		// A null from Read is reported with the same message as a wrong shape.
		return DesktopNotifications.Read(value, true) ?? throw new ArgumentException(WrongArgumentsMessage);
	}

	private static DesktopNotifications Create(HostContext context)
	{
		// The sources are lambdas, so the activity service and catalog are looked up on each call.
		// That lets them be created lazily instead of when the watch is built.
		DesktopNotifications service = new(context.DataRoot, new Notifier(context.Window, context.Events), new NotificationSources
		{
			State = context.Core.LoadStateSnapshot,
			Playtime = now => ActivityModule.Service(context).Stats(now, TimeZoneInfo.Local, null),
			Resolve = (placeIds, cancellation) =>
				GamesModule.Catalog(context).Resolve(placeIds, cancellation),
			Refresh = (universeIds, cancellation) =>
				GamesModule.Catalog(context).Refresh(universeIds, cancellation),
			Games = (universeIds, cancellation) =>
				GamesModule.Catalog(context).Get(universeIds, cancellation),
			Lifetime = context.Lifetime,
		});
		// Runs for the lifetime of the host rather than one request.
		_ = Task.Run(() => service.RunAsync(
			(wait, stop) => Task.Delay(wait, stop), context.Lifetime));
		// The watch task is discarded, so this returns without waiting. Each wait uses the
		// lifetime token, which ends a pending delay when the host stops.
		return service;
	}
}
