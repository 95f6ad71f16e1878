using System.Text;

namespace Evnevan.Core.Activity;

/// <summary>Whether some process still holds a log file open.</summary>
public enum FileHold
{
    /// <summary>Nothing holds the file: it may be removed.</summary>
    Free,
    /// <summary>The file is open elsewhere, or could not be checked.</summary>
    Held,
}

/// <summary>
/// Follows the Roblox Player's log files: every Player log under the roots written since
/// a cutoff, from its start, until the process writing it lets go of it.
/// </summary>
/// <remarks>Not thread-safe; one caller polls it.</remarks>
public sealed class RobloxLogWatcher(IReadOnlyList<string> roots, DateTimeOffset since, Func<string, FileHold>? probe = null)
{
    // File times can be coarser than the clock (FAT keeps two seconds), so the cutoff allows that much.
    private static readonly TimeSpan TimeSlack = TimeSpan.FromSeconds(2);
    private readonly Func<string, FileHold> probe = probe ?? Probe;
    private readonly Dictionary<string, Tail> tails = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> finished = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The full paths of the logs being followed.</summary>
    public IReadOnlyCollection<string> Tailed => tails.Keys.ToArray();

    /// <summary>
    /// Whether a process still holds <paramref name="path"/> open: the file is opened
    /// without sharing, which fails while Roblox writes it. A file that cannot be opened
    /// for any reason counts as held.
    /// </summary>
    public static FileHold Probe(string path)
    {
        try
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
            return FileHold.Free;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return FileHold.Held;
        }
    }

    /// <summary>
    /// Reads what the logs gained since the last poll. Each complete line that is a log
    /// line goes to <paramref name="line"/>.
    /// A log whose writer let go, or that is gone, is read to its end, handed to
    /// <paramref name="closed"/> and no longer followed.
    /// </summary>
    public void Poll(Action<string, LogLine> line, Action<string> closed)
    {
        foreach (var root in roots)
            foreach (var path in Logs(root))
                if (!finished.Contains(path))
                    tails.TryAdd(path, new Tail());
        foreach (var (path, tail) in tails.ToArray())
        {
            var free = !File.Exists(path) || probe(path) == FileHold.Free;
            try
            {
                foreach (var raw in tail.Read(path))
                    if (LogLineParser.Line(raw) is { } parsed)
                        line(path, parsed);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Read again on the next poll, unless the log is done.
            }
            if (!free) continue;
            tails.Remove(path);
            finished.Add(path);
            closed(path);
        }
    }

    // The Player logs directly under one root, written since the cutoff.
    private IEnumerable<string> Logs(string root)
    {
        try
        {
            return new DirectoryInfo(root).EnumerateFiles("*.log")
                .Where(file => LogLineParser.TryReadPlayerLogName(file.Name, out _)
                    && file.LastWriteTimeUtc >= since.UtcDateTime - TimeSlack)
                .Select(file => file.FullName)
                .ToArray();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return [];
        }
    }

    // How far one log has been read, and the start of a line not finished yet.
    private sealed class Tail
    {
        private long offset;
        private readonly List<byte> pending = [];

        public List<string> Read(string path)
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // A log that got shorter was written anew.
            if (file.Length < offset)
            {
                offset = 0;
                pending.Clear();
            }
            file.Seek(offset, SeekOrigin.Begin);
            var buffer = new byte[file.Length - offset];
            var read = file.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            offset += read;
            var lines = new List<string>();
            var start = 0;
            for (var at = 0; at < read; at++)
            {
                if (buffer[at] != (byte)'\n') continue;
                pending.AddRange(buffer.AsSpan(start, at - start));
                lines.Add(Encoding.UTF8.GetString([.. pending]));
                pending.Clear();
                start = at + 1;
            }
            pending.AddRange(buffer.AsSpan(start, read - start));
            return lines;
        }
    }
}
