namespace Evnevan.Core.Roblox;

/// <summary>
/// Elapsed time since the system started. It does not jump when the wall clock changes.
/// </summary>
public static class Monotonic
{
    /// <summary>The time since the system started.</summary>
    public static TimeSpan Now() => TimeSpan.FromMilliseconds(Environment.TickCount64);
}
