namespace Evnevan.Core.Discord;

/// <summary>
/// Whether this build talks to Discord at all, whether the desktop client is connected now, and
/// what went wrong the last time it was not.
/// </summary>
public sealed record DiscordStatus(bool Enabled, bool Connected, string? Error);
