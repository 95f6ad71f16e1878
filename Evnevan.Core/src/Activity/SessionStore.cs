/*
 * Keeps finished play sessions in memory and in a JSON-lines file, both guarded by one lock. The
 * first public call reads the file once through Load, which fills the sorted session list, the
 * duplicate-key set, the cutoff time and the corrupt-line count. Add writes and flushes a single
 * line before updating memory. Clear and Restart move the cutoff and replace the whole file
 * through a temporary copy. Load may also replace the file after reading it.
 */
using System.Text;
using System.Text.Json;

namespace Evnevan.Core.Activity;

/// <summary>
/// The sessions file: a small header followed by one session per line. The header remembers when
/// tracking was last cleared or restarted and when the file was last rewritten. When a load finds
/// no header, or a header written in an earlier calendar month, the file is rewritten once.
/// A broken line is counted and skipped. A complete line is on disk as soon as <see cref="Add"/>
/// returns.
/// </summary>
public sealed class SessionStore
{
    public const string FileName = "sessions.jsonl";
    /// <summary>
    /// Most sessions kept in memory; past this, the earliest-starting ones are dropped, and the
    /// file loses them at its next rewrite.
    /// </summary>
    public const int Cap = 20000;
    /// <summary>
    /// Largest allowed gap from StartedAt to EndedAt in IsValid.
    /// </summary>
    public static readonly TimeSpan MaxSession = TimeSpan.FromDays(31);
    static readonly TimeSpan MaxJoinToStart = TimeSpan.FromMinutes(5);
    /// <summary>
    /// No byte order mark, so the first line read back starts directly with the header's JSON.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new(false);
    /// <summary>
    /// Names every session line must carry; userId is the only other name accepted.
    /// </summary>
    static readonly string[] Fields =
    [
        "id", "log", "job", "joinedAt", "placeId", "universeId", "startedAt", "endedAt", "seconds",
    ];

    readonly string folder;
    readonly string path;
    readonly Func<DateTimeOffset> clock;
    readonly object gate = new();
    /// <summary>
    /// Holds one key per entry in sessions and is kept in step with it, so a repeated log, job and
    /// join time is refused.
    /// </summary>
    readonly HashSet<(string Log, string Job, DateTimeOffset Join)> keys = [];
    /// <summary>
    /// Null until the first Load; after that Load returns this cached list.
    /// </summary>
    List<TrackedSession>? sessions;
    /// <summary>
    /// Add refuses sessions that started before this time.
    /// </summary>
    DateTimeOffset ignoreBefore;
    int corrupt;

    public SessionStore(string folder, Func<DateTimeOffset>? clock = null)
    {
        this.folder = folder;
        path = Path.Combine(folder, FileName);
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Both properties load the file on first use, so a fresh store reports what is on disk.
    /// </summary>
    public DateTimeOffset IgnoreBefore { get { lock (gate) { Load(); return ignoreBefore; } } }
    public int CorruptLines { get { lock (gate) { Load(); return corrupt; } } }

    /// <summary>
    /// Adds a valid session that starts at or after the cutoff and is not stored yet.
    /// Returns false when the session is refused.
    /// </summary>
    public bool Add(TrackedSession session)
    {
        lock (gate)
        {
            var list = Load();
            if (session.StartedAt < ignoreBefore || !IsValid(session)) return false;
            var key = Key(session);
            if (keys.Contains(key)) return false;
            // The line is written before memory changes, so an exception while writing leaves the
            // list and keys untouched.
            Append(session);
            keys.Add(key);
            // Keeps the list ascending by StartedAt with new ties placed last: with starts 10:00,
            // 10:05, 10:05 and a new 10:05, FindLastIndex gives 2 and the session goes in at 3.
            int at = list.FindLastIndex(kept => kept.StartedAt <= session.StartedAt) + 1;
            list.Insert(at, session);
            // Index 0 holds the earliest start, so at Cap + 1 entries one earliest session and its
            // key are removed.
            while (list.Count > Cap)
            {
                keys.Remove(Key(list[0]));
                list.RemoveAt(0);
            }
            return true;
        }
    }

    public IReadOnlyList<TrackedSession> All()
    {
        // A copy, so callers cannot change the stored list.
        lock (gate) { return [.. Load()]; }
    }

    public void Clear()
    {
        lock (gate)
        {
            // Loading first makes ignoreBefore hold the stored cutoff before it is compared with
            // now.
            Load();
            var now = clock();
            sessions = [];
            keys.Clear();
            // The cutoff only moves forward; if the clock reads earlier than the stored cutoff,
            // the stored one stays.
            if (now > ignoreBefore) ignoreBefore = now;
            Rewrite(now);
        }
    }

    /// <summary>
    /// Moves the cutoff forward without removing the stored sessions.
    /// </summary>
    public void Restart()
    {
        lock (gate)
        {
            Load();
            var now = clock();
            // Nothing is written when the cutoff would not advance.
            if (now <= ignoreBefore) return;
            ignoreBefore = now;
            Rewrite(now);
        }
    }

    List<TrackedSession> Load()
    {
        if (sessions is not null) return sessions;
        var now = clock();
        var loaded = new List<TrackedSession>();
        keys.Clear();
        corrupt = 0;
        (DateTimeOffset Ignore, DateTimeOffset Compacted)? header = null;
        if (File.Exists(path))
        {
            bool first = true;
            foreach (var raw in File.ReadLines(path, Utf8))
            {
                // Only the file's literal first line can be the header, even when that line is
                // blank.
                bool atStart = first;
                first = false;
                if (string.IsNullOrWhiteSpace(raw)) continue;
                if (atStart && TryReadHeader(raw, out var read)) { header = read; continue; }
                if (!TryReadSession(raw, out var session)) { corrupt++; continue; }
                // A later line with an already-seen key is dropped without counting as corrupt.
                if (keys.Add(Key(session))) loaded.Add(session);
            }
        }
        // Ties on StartedAt fall back to ordinal Id, so the order does not depend on line order.
        loaded.Sort((a, b) => a.StartedAt == b.StartedAt
            ? string.CompareOrdinal(a.Id, b.Id)
            : a.StartedAt.CompareTo(b.StartedAt));
        // With 20005 good lines, extra is 5 and the five earliest starts are removed along with
        // their keys.
        if (loaded.Count > Cap)
        {
            int extra = loaded.Count - Cap;
            for (int at = 0; at < extra; at++) keys.Remove(Key(loaded[at]));
            loaded.RemoveRange(0, extra);
        }
        sessions = loaded;
        // Without a header the cutoff becomes the load time; sessions already in the file are
        // kept.
        ignoreBefore = header?.Ignore ?? now;
        // Month indexes compare calendar months: December of year Y gives Y*12+12 and January of
        // Y+1 gives Y*12+13, so a header from December triggers a rewrite in January. The rewrite
        // drops corrupt, duplicate and over-Cap lines.
        if (header is null || Month(header.Value.Compacted) < Month(now)) Rewrite(now);
        return sessions;
    }

    static int Month(DateTimeOffset time) => (time.UtcDateTime.Year * 12) + time.UtcDateTime.Month;

    /// <summary>
    /// Id is left out because IsValid requires it to equal MakeId of these three fields.
    /// </summary>
    static (string Log, string Job, DateTimeOffset Join) Key(TrackedSession session)
        => (session.LogFile, session.JobId, session.JoinedAt);

    static bool IsValid(TrackedSession session)
    {
        // Sessions without EndedAt are refused.
        if (session.EndedAt is not { } ended) return false;
        return session.Id == TrackedSession.MakeId(session.LogFile, session.JobId, session.JoinedAt)
            && LogLineParser.TryReadPlayerLogName(session.LogFile, out _)
            && LogLineParser.IsJobId(session.JobId)
            && LogLineParser.IsRobloxId(session.PlaceId)
            && (session.UniverseId is null || LogLineParser.IsRobloxId(session.UniverseId))
            && (session.UserId is null || LogLineParser.IsUserId(session.UserId))
            && session.JoinedAt <= session.StartedAt
            && session.StartedAt - session.JoinedAt <= MaxJoinToStart
            && ended - session.StartedAt <= MaxSession
            && session.Seconds >= 1;
    }

    static bool TryReadHeader(string line, out (DateTimeOffset Ignore, DateTimeOffset Compacted) header)
    {
        header = default;
        // With no optional names, a header must have exactly these four properties. Kinds are
        // checked before GetString and TryGetInt32, which throw on other kinds. The last clause
        // stores the parsed pair in header and always compares equal.
        if (!TryReadObject(line, HeaderFields, optional: [], out var fields)) return false;
        return fields["format"].ValueKind == JsonValueKind.String && fields["format"].GetString() == Format
            && fields["version"].ValueKind == JsonValueKind.Number
            && fields["version"].TryGetInt32(out int version) && version == Version
            && Time(fields["ignoreBefore"], out var ignore)
            && Time(fields["compactedAt"], out var compacted)
            && (header = (ignore, compacted)) == (header);
    }

    static bool TryReadSession(string line, out TrackedSession session)
    {
        // Only meaningful when the method returns true.
        session = null!;
        if (!TryReadObject(line, Fields, OptionalFields, out var fields)) return false;
        if (!Text(fields["id"], out string? id) || !Text(fields["log"], out string? log)
            || !Text(fields["job"], out string? job) || !Text(fields["placeId"], out string? placeId)) return false;
        string? universeId = null;
        // universeId may be JSON null; any other non-string value rejects the line.
        if (fields["universeId"].ValueKind != JsonValueKind.Null && !Text(fields["universeId"], out universeId)) return false;
        if (!Time(fields["joinedAt"], out var joined) || !Time(fields["startedAt"], out var started)
            || !Time(fields["endedAt"], out var ended)) return false;
        if (fields["seconds"].ValueKind != JsonValueKind.Number || !fields["seconds"].TryGetInt64(out long seconds)) return false;
        string? userId = null;
        // A missing userId stays null; a present one must be a string, so JSON null rejects the
        // line.
        if (fields.TryGetValue("userId", out var user) && !Text(user, out userId)) return false;
        var read = new TrackedSession(id, log, job, joined, placeId, universeId, started, ended) { UserId = userId };
        // The stored seconds must equal the count the rebuilt session reports.
        if (!IsValid(read) || read.Seconds != seconds) return false;
        session = read;
        return true;
    }

    const int MaxLineChars = 4096;
    const string Format = "evnevan-sessions";
    const int Version = 1;
    static readonly string[] OptionalFields = ["userId"];
    static readonly string[] HeaderFields = ["format", "version", "ignoreBefore", "compactedAt"];
    static readonly JsonDocumentOptions ReadOptions = new() { MaxDepth = 4 };

    static bool TryReadObject(string line, string[] names, string[] optional, out Dictionary<string, JsonElement> fields)
    {
        fields = new(StringComparer.Ordinal);
        // Overlong lines are refused before any parsing.
        if (line.Length > MaxLineChars) return false;
        try
        {
            using var document = JsonDocument.Parse(line, ReadOptions);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return false;
            // An unknown or repeated property name rejects the whole line. Values are cloned
            // because the document is disposed when the method returns.
            foreach (var property in document.RootElement.EnumerateObject())
                if ((!names.Contains(property.Name, StringComparer.Ordinal)
                    && !optional.Contains(property.Name, StringComparer.Ordinal))
                    || !fields.TryAdd(property.Name, property.Value.Clone())) return false;
            return names.All(fields.ContainsKey);
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Non-strings yield an empty text and false.
    /// </summary>
    static bool Text(JsonElement value, out string text)
    {
        text = value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
        return value.ValueKind == JsonValueKind.String;
    }

    static bool Time(JsonElement value, out DateTimeOffset time)
    {
        time = default;
        return value.ValueKind == JsonValueKind.String && LogLine.TryParseUtc(value.GetString(), out time);
    }

    /// <summary>
    /// Two shapes keep userId out of the line when it is null; a written null would fail Text on
    /// reading. A null universeId is written as null, which reading accepts.
    /// </summary>
    static string Line(TrackedSession s) => s.UserId is null
        ? JsonSerializer.Serialize(new
        {
            id = s.Id, log = s.LogFile, job = s.JobId, joinedAt = LogLine.FormatUtc(s.JoinedAt),
            placeId = s.PlaceId, universeId = s.UniverseId, startedAt = LogLine.FormatUtc(s.StartedAt),
            endedAt = LogLine.FormatUtc(s.EndedAt!.Value), seconds = s.Seconds,
        })
        : JsonSerializer.Serialize(new
        {
            id = s.Id, log = s.LogFile, job = s.JobId, joinedAt = LogLine.FormatUtc(s.JoinedAt),
            placeId = s.PlaceId, universeId = s.UniverseId, startedAt = LogLine.FormatUtc(s.StartedAt),
            endedAt = LogLine.FormatUtc(s.EndedAt!.Value), seconds = s.Seconds, userId = s.UserId,
        });

    /// <summary>
    /// Writes the current ignoreBefore field, so callers set the cutoff before calling Rewrite.
    /// </summary>
    string Header(DateTimeOffset compactedAt) => JsonSerializer.Serialize(new
    {
        format = Format, version = Version, ignoreBefore = LogLine.FormatUtc(ignoreBefore),
        compactedAt = LogLine.FormatUtc(compactedAt),
    });

    void Append(TrackedSession session)
    {
        Directory.CreateDirectory(folder);
        using var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
        if (file.Length > 0)
        {
            // If the file does not end in a newline, one is added so the new record starts its own
            // line; an unfinished previous line then counts as corrupt on the next load.
            file.Seek(-1, SeekOrigin.End);
            if (file.ReadByte() != '\n') file.WriteByte((byte)'\n');
        }
        file.Seek(0, SeekOrigin.End);
        file.Write(Utf8.GetBytes(Line(session) + "\n"));
        // Flush(true) asks the OS to write the data through to disk before returning.
        file.Flush(true);
    }

    void Rewrite(DateTimeOffset now)
    {
        Directory.CreateDirectory(folder);
        // The full content goes to a temporary file that then replaces the real one.
        var tempPath = path + ".tmp";
        using (var temp = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var text = new StringBuilder(Header(now)).Append('\n');
            // A null list writes only the header.
            foreach (var session in sessions ?? [])
                text.Append(Line(session)).Append('\n');
            temp.Write(Utf8.GetBytes(text.ToString()));
            temp.Flush(true);
        }
        File.Move(tempPath, path, overwrite: true);
    }
}
