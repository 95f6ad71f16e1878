namespace Evnevan.Core.Market;

/// <summary>Roblox's answer about one picture: its state, and the image address once it is Completed.</summary>
public sealed record ArtStatus(string State, string? ImageUrl);
