namespace Evnevan.Core.Activity;

/// <summary>
/// A time-stamped log line on a channel, optionally carrying the writing process's
/// uptime. The stamp is UTC written with a fixed Z suffix (<see cref="StampFormat"/>).
/// </summary>
public sealed record LogLine(DateTimeOffset Utc, string Channel, string Message, TimeSpan? Uptime = null)
{
    /// <summary>The write stamp, in UTC.</summary>
    /// <remarks>Lexicographic order of stamps in this format equals chronological order.</remarks>
    public const string StampFormat = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

    /// <summary>
    /// When the writing process started: the line's time minus its uptime. Null when
    /// there is no uptime, when it is negative, or when it would put the start before
    /// the earliest representable instant.
    /// </summary>
    public DateTimeOffset? ProcessStart => Uptime is { } up
        && up >= TimeSpan.Zero && up.Ticks <= Utc.UtcTicks
        ? new DateTimeOffset(Utc.UtcTicks - up.Ticks, TimeSpan.Zero) : null;

    /// <summary>Formats a time as a UTC stamp.</summary>
    public static string FormatUtc(DateTimeOffset time) =>
        time.UtcDateTime.ToString(StampFormat, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Reads a stamp written by <see cref="FormatUtc"/> back as UTC.</summary>
    public static bool TryParseUtc(string? text, out DateTimeOffset time)
    {
        time = default;
        // The Z is a literal in the format, so the zone comes from the styles. AssumeUniversal
        // reads the stamp as UTC, and AdjustToUniversal keeps the result in UTC instead of
        // converting it to local time.
        if (text is null || !DateTime.TryParseExact(text, StampFormat,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal
                | System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
            return false;
        // parsed has Kind Utc, which this constructor accepts only with a zero offset.
        time = new DateTimeOffset(parsed, TimeSpan.Zero);
        return true;
    }
}
