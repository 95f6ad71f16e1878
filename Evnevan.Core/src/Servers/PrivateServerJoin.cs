namespace Evnevan.Core.Servers;

/// <summary>
/// What a launch needs to join a saved private server: its place and the join link,
/// <c>roblox://placeId=&lt;id&gt;&amp;linkCode=&lt;code&gt;</c>.
/// </summary>
public sealed record PrivateServerJoin(string Id, string PlaceId, string Uri);
