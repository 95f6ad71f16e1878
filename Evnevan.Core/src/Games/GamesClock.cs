namespace Evnevan.Core.Games;

/// <summary>
/// The wall clock and the waits of the Roblox clients, over a <see cref="TimeProvider"/> so a test
/// can move time instead of sleeping through a back-off.
/// </summary>
public sealed class GamesClock(TimeProvider time)
{
    /// <summary>The machine's own clock.</summary>
    public static GamesClock Real { get; } = new(TimeProvider.System);

    /// <summary>Now, in UTC.</summary>
    public DateTimeOffset UtcNow => time.GetUtcNow();

    /// <summary>Waits <paramref name="delay"/> on this clock, or until cancelled.</summary>
    public Task Delay(TimeSpan delay, CancellationToken cancellation) =>
        Task.Delay(delay, time, cancellation);
}
