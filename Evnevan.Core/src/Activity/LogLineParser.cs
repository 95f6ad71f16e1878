/*
 * Turns raw Roblox Player log lines into typed signals in two steps. Line splits a raw line with
 * LinePattern into stamp, uptime, channel and message, or answers null when the line does not fit.
 * Read then switches on the channel and tests the message against fixed prefixes or anchored
 * patterns to pick a LineKind and fill the ids, server or text that kind carries. Anything it does
 * not recognise becomes the shared LogSignal.Nothing. The id helpers below guard what Read puts
 * into a signal, so a job, place, universe or user id in a signal has passed these checks.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Evnevan.Core.Activity;

/// <summary>What <see cref="LogLineParser.Read"/> found in one line; the fields its kind carries are set.</summary>
public sealed record LogSignal(
    LineKind Kind,
    string? JobId = null,
    string? PlaceId = null,
    string? UniverseId = null,
    string? UserId = null,
    GameServer? Server = null,
    string? Text = null)
{
    /// <summary>A line that tells nothing.</summary>
    public static readonly LogSignal Nothing = new(LineKind.None);
}

/// <summary>
/// Reads the Roblox Player's log lines:
/// <c>2026-01-02T03:04:05.678Z,12.345000,1a2b,6 [FLog::Output] message</c>
/// (stamp, seconds since the process started, thread, level, channel, message), and
/// classifies each one.
/// </summary>
public static partial class LogLineParser
{
    /// <summary>
    /// Read compares these to the captured channel with an exact, case-sensitive switch, so a
    /// channel spelled any other way falls through to Nothing.
    /// </summary>
    private const string Output = "FLog::Output";
    private const string Network = "FLog::Network";
    private const string LoadTime = "FLog::GameJoinLoadTime";
    private const string App = "FLog::SingleSurfaceApp";
    private const string Settings = "FLog::ClientSettings";

    /// <summary>One raw line as a <see cref="LogLine"/>, or null for a line that is not one (a continuation).</summary>
    public static LogLine? Line(string raw)
    {
        // The match must cover the whole line from its start. Any line that does not open with the
        // full stamp, uptime, thread and level prefix fails here and yields null.
        var match = LinePattern().Match(raw);
        if (!match.Success || !LogLine.TryParseUtc(match.Groups["stamp"].Value, out var at)) return null;
        // Only a decimal point is allowed (no sign or exponent), and the invariant culture keeps
        // "12.345000" at 12.345 seconds in every locale. The upper check keeps
        // TimeSpan.FromSeconds from throwing: twelve digits such as 999999999999 exceed the
        // roughly 9.22e11 seconds TimeSpan can hold, so uptime becomes null while the line is
        // still returned.
        TimeSpan? uptime = double.TryParse(match.Groups["uptime"].Value, NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out var seconds) && seconds < TimeSpan.MaxValue.TotalSeconds
            ? TimeSpan.FromSeconds(seconds) : null;
        // The lazy message group stops before an optional trailing carriage return, so CRLF lines
        // give the same message as LF lines.
        return new LogLine(at, match.Groups["channel"].Value, match.Groups["message"].Value, uptime);
    }

    /// <summary>What the line tells about the game.</summary>
    public static LogSignal Read(LogLine line)
    {
        var message = line.Message;
        switch (line.Channel)
        {
            case Output:
                // A join needs the pattern plus a GUID job id and a nonzero decimal place id. "!
                // Joining game 'abc' place 1" matches the pattern but fails IsJobId, so it falls
                // through to the checks below.
                if (JoinPattern().Match(message) is { Success: true } join
                    && IsJobId(join.Groups["job"].Value) && IsRobloxId(join.Groups["place"].Value))
                    return new(LineKind.Join, JobId: join.Groups["job"].Value, PlaceId: join.Groups["place"].Value);
                // Everything after the prefix is dropped, so every such line carries the same
                // fixed text.
                if (message.StartsWith("DataModel Loading ", StringComparison.Ordinal))
                    return new(LineKind.PlayStage, Text: "DataModel Loading");
                if (message.StartsWith("Tearing down the DataModel", StringComparison.Ordinal))
                    return new(LineKind.TearingDown);
                break;
            case LoadTime:
                if (message.StartsWith("Report game_join_loadtime: ", StringComparison.Ordinal))
                {
                    // The rest of the message is split into name:value pairs. For "placeid:10,
                    // universeid:0", place is "10", but universe "0" fails IdPattern (no leading
                    // zero) and becomes null while the signal is still returned.
                    var fields = Fields(message["Report game_join_loadtime: ".Length..]);
                    // Without a valid placeid the whole line is Nothing, even if the other fields
                    // are good.
                    if (fields.TryGetValue("placeid", out var place) && IsRobloxId(place))
                        return new(LineKind.JoinLoadTime, PlaceId: place,
                            UniverseId: fields.TryGetValue("universeid", out var universe) && IsRobloxId(universe) ? universe : null,
                            UserId: fields.TryGetValue("userid", out var user) && IsUserId(user) ? user : null);
                }
                break;
            case Network:
                // The order matters: a UDMUX address line is tried first, then an accepted
                // connection, then the two disconnect prefixes. The ip and port are passed on as
                // the raw captured text.
                if (ServerPattern().Match(message) is { Success: true } server)
                    return new(LineKind.Server, Server: GameServer.From(server.Groups["ip"].Value, server.Groups["port"].Value));
                if (ConnectedPattern().Match(message) is { Success: true } accepted)
                    return new(LineKind.Connected, Server: GameServer.From(accepted.Groups["ip"].Value, accepted.Groups["port"].Value));
                if (message.StartsWith("Lost connection with reason", StringComparison.Ordinal)
                    || message.StartsWith("Disconnection Notification", StringComparison.Ordinal))
                    return new(LineKind.Disconnected);
                // Every line on the network channel yields at least LineKind.Network, never
                // Nothing, unlike the other channels.
                return new(LineKind.Network);
            case App:
                if (message.StartsWith("leaveUGCGameInternal", StringComparison.Ordinal))
                    return new(LineKind.Left);
                if (message.StartsWith("initiateTeleport", StringComparison.Ordinal))
                    return new(LineKind.Teleport);
                break;
            case Settings:
                if (message.StartsWith("Applied: \"{", StringComparison.Ordinal))
                    return new(LineKind.ClientSettings, Text: message["Applied: \"".Length..]);
                if (message.StartsWith("Denied: ", StringComparison.Ordinal))
                    return new(LineKind.DeniedFlag, Text: message["Denied: ".Length..].Trim());
                break;
        }
        return LogSignal.Nothing;
    }

    /// <summary>A fast flag's name, such as FFlagName or DFIntName.</summary>
    public static bool IsFlagName([NotNullWhen(true)] string? name) => name is not null && FlagPattern().IsMatch(name);

    /// <summary>
    /// Whether <paramref name="logFile"/> is the file name of a Player log, e.g.
    /// <c>0.650.0.6500123_20260102T030405Z_Player_A1B2C_last.log</c>; the out value is when it was started.
    /// </summary>
    public static bool TryReadPlayerLogName(string logFile, out DateTimeOffset startedAt)
    {
        // startedAt is reset first, so every false return leaves it at default.
        startedAt = default;
        var match = LogNamePattern().Match(logFile);
        // AssumeUniversal with AdjustToUniversal yields a DateTime of Utc kind. That is what lets
        // the zero-offset DateTimeOffset below be built without the exception a Local kind with a
        // different offset would raise.
        if (!match.Success || !DateTime.TryParseExact(match.Groups["stamp"].Value, "yyyyMMdd'T'HHmmss'Z'",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var stamp))
            return false;
        startedAt = new DateTimeOffset(stamp, TimeSpan.Zero);
        return true;
    }

    /// <summary>A game server's job id: a GUID.</summary>
    public static bool IsJobId(string jobId) => JobPattern().IsMatch(jobId);

    /// <summary>A Roblox place, universe or user id.</summary>
    public static bool IsRobloxId([NotNullWhen(true)] string? id) => id is not null && IdPattern().IsMatch(id);

    /// <summary>A Roblox user id.</summary>
    public static bool IsUserId(string userId) => IsRobloxId(userId);

    // "placeid:1, visitid:2, userid:3, ..." as a name-to-value table; the first of a name wins.
    private static Dictionary<string, string> Fields(string text)
    {
        // Names are matched ignoring case, so "PlaceId:5" is found under "placeid".
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in text.Split(',', StringSplitOptions.TrimEntries))
            if (part.IndexOf(':') is > 0 and var colon)
                fields.TryAdd(part[..colon], part[(colon + 1)..].Trim());
        return fields;
    }

    /// <summary>
    /// Every quantifier is bounded: thread is 1 to 16 hex digits, level 1 to 3 digits with an
    /// optional short letter tag, and channel 1 to 64 letters, digits, underscores or colons.
    /// </summary>
    [GeneratedRegex(@"^(?<stamp>[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}\.[0-9]{3}Z),(?<uptime>[0-9]{1,12}(?:\.[0-9]{1,9})?),[0-9a-fA-F]{1,16},[0-9]{1,3}(?:,[A-Za-z]{1,16})? \[(?<channel>[A-Za-z0-9_:]{1,64})\] (?<message>.*?)\r?\z", RegexOptions.CultureInvariant)]
    private static partial Regex LinePattern();

    /// <summary>
    /// The job id is up to 64 non-quote characters, checked as a GUID afterwards. The place id must
    /// be followed by a space or the end of the message.
    /// </summary>
    [GeneratedRegex(@"^! Joining game '(?<job>[^']{1,64})' place (?<place>[0-9]{1,20})(?: |\z)", RegexOptions.CultureInvariant)]
    private static partial Regex JoinPattern();

    /// <summary>
    /// Port is up to five digits and the address up to fifteen digits and dots; neither is
    /// range-checked here.
    /// </summary>
    [GeneratedRegex(@"^UDMUX Address = (?<ip>[0-9.]{7,15}), Port = (?<port>[0-9]{1,5})\b", RegexOptions.CultureInvariant)]
    private static partial Regex ServerPattern();

    [GeneratedRegex(@"^Connection accepted from (?<ip>[0-9.]{7,15})\|(?<port>[0-9]{1,5})\b", RegexOptions.CultureInvariant)]
    private static partial Regex ConnectedPattern();

    /// <summary>
    /// An optional D or S, then F, one of four type words, and at least one more name character:
    /// "DFIntName" matches, and so does "FFlagName", while "FFlag" alone does not.
    /// </summary>
    [GeneratedRegex(@"^(?:D|S)?F(?:Flag|Int|String|Log)[A-Za-z0-9_]{1,128}\z", RegexOptions.CultureInvariant)]
    private static partial Regex FlagPattern();

    /// <summary>
    /// Four dot-separated numbers, the UTC start stamp, the Player marker, a short hex tag and the
    /// _last.log ending; the stamp group feeds TryReadPlayerLogName.
    /// </summary>
    [GeneratedRegex(@"^[0-9]{1,5}(?:\.[0-9]{1,10}){3}_(?<stamp>[0-9]{8}T[0-9]{6}Z)_Player_[0-9A-Fa-f]{1,16}_last\.log\z", RegexOptions.CultureInvariant)]
    private static partial Regex LogNamePattern();

    /// <summary>
    /// Only the bare 8-4-4-4-12 hex form passes; braces or surrounding text fail because of the
    /// anchors.
    /// </summary>
    [GeneratedRegex(@"^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\z", RegexOptions.CultureInvariant)]
    private static partial Regex JobPattern();

    /// <summary>
    /// One to twenty digits with no leading zero, so "0" and "007" are rejected. The id is checked
    /// as text and never parsed into a number.
    /// </summary>
    [GeneratedRegex(@"^[1-9][0-9]{0,19}\z", RegexOptions.CultureInvariant)]
    private static partial Regex IdPattern();
}
