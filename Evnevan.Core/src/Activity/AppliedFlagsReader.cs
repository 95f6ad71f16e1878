/*
 * Rebuilds a game's applied fast-flag report from log lines. Feed takes each raw line with its
 * parsed LogLine, or null for an unstructured continuation line. Continuation lines extend a
 * pending dump, while any structured line first completes that dump and then either starts a new
 * one or records a denial. Complete parses the dump into flag names, and Publish sets Report to
 * the loaded names minus the denied ones. Feed and Finish return true only when Report actually
 * changes.
 */
using System.Text;
using System.Text.Json;

namespace Evnevan.Core.Activity;

/// <summary>
/// Reconstructs one game's settings dump and fast-flag denials.
/// </summary>
/// <remarks>
/// A dump may span several raw lines. It is published once its text ends with the
/// closing <c>}</c> and quote, or when the next structured line or
/// <see cref="Finish"/> arrives.
/// </remarks>
public sealed class AppliedFlagsReader
{
    private static readonly JsonDocumentOptions JsonOptions = new()
    {
        MaxDepth = 8,
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip
    };

    public const int MaxNames = 200;
    private const int MaxDumpChars = 262_144;
    private readonly List<string> denied = [];
    private StringBuilder? dump;
    private DateTimeOffset dumpAt;
    private List<string>? loaded;
    private DateTimeOffset? observedAt;
    public AppliedReport? Report { get; private set; }

    /// <summary>Feeds every log line.</summary>
    public bool Feed(string raw, LogLine? line)
    {
        if (line is null)
        {
            if (dump is null) return false;
            // An overlong dump is dropped entirely and never published.
            if (dump.Length + raw.Length + 1 > MaxDumpChars) { dump = null; return false; }
            dump.Append('\n').Append(raw);
            return Closed() && Complete();
        }

        // A structured line ends any pending dump, so the dump is completed before this line is
        // read.
        var changed = dump is not null && Complete();
        var signal = LogLineParser.Read(line);
        if (signal.Kind == LineKind.ClientSettings)
        {
            dump = new StringBuilder(signal.Text);
            dumpAt = line.Utc;
            changed |= Closed() && Complete();
        }
        else if (signal.Kind == LineKind.DeniedFlag && LogLineParser.IsFlagName(signal.Text))
            changed |= Deny(signal.Text, line.Utc);
        return changed;
    }

    /// <summary>Publishes a dump whose closing line never arrived.</summary>
    public bool Finish() => dump is not null && Complete();

    private bool Closed()
    {
        var end = dump!.Length - 1;
        while (end >= 0 && char.IsWhiteSpace(dump[end])) end--;
        // Closed needs a closing brace and then a quote, with only whitespace between or after
        // them; for example `{"A":1}" ` passes.
        if (end < 0 || dump[end] != '"') return false;
        end--;
        while (end >= 0 && char.IsWhiteSpace(dump[end])) end--;
        return end >= 0 && dump[end] == '}';
    }

    private bool Complete()
    {
        var json = dump!.ToString().TrimEnd();
        dump = null;

        List<string>? names;
        // The trailing quote is removed before parsing. If parsing fails, loaded and denied stay
        // unchanged, but the dump is already gone.
        if (!json.EndsWith('"') || (names = Names(json[..^1])) is null) return false;

        // A later dump replaces the earlier set and its pre-restart denials.
        if (loaded is not null)
        {
            denied.Clear();
            observedAt = null;
        }
        loaded = names;
        // On a first dump, a denial stamped after the dump keeps the later time.
        observedAt = observedAt is { } seen && seen > dumpAt ? seen : dumpAt;
        return Publish();
    }

    private static List<string>? Names(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json, JsonOptions);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
            var names = new List<string>();
            foreach (var property in document.RootElement.EnumerateObject())
                if (names.Count < MaxNames && LogLineParser.IsFlagName(property.Name) && !names.Contains(property.Name, StringComparer.Ordinal))
                    names.Add(property.Name);
            return names;
        }
        catch (JsonException) { return null; }
    }

    private bool Deny(string name, DateTimeOffset at)
    {
        if (!denied.Contains(name, StringComparer.Ordinal))
        {
            // Past 200, new names are ignored, though a repeated name can still advance
            // observedAt.
            if (denied.Count >= MaxNames) return false;
            denied.Add(name);
        }
        if (observedAt is not { } seen || at > seen) observedAt = at;
        return Publish();
    }

    private bool Publish()
    {
        // Both callers set observedAt before calling, so it is non-null here.
        var report = new AppliedReport(LogLine.FormatUtc(observedAt!.Value),
            (loaded ?? []).Where(name => !denied.Contains(name, StringComparer.Ordinal)).ToArray(), denied.ToArray());
        if (Report is { } old && old.ObservedAt == report.ObservedAt &&
            old.Loaded.SequenceEqual(report.Loaded) && old.Denied.SequenceEqual(report.Denied)) return false;
        Report = report;
        return true;
    }
}
