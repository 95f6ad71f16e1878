using System.Globalization;
using System.Text.RegularExpressions;

namespace Evnevan.Update;

/// <summary>
/// What the app hands the updater: <c>--parent-pid N --msi P --sha256 H --size N --version x.y.z
/// --relaunch 0|1</c>, each once, the package under <c>%LocalAppData%\Evnevan\Updates</c>.
/// </summary>
public sealed class UpdaterCommand
{
    /// <summary>The signed feed the app staged beside the updater, for a feed-only build.</summary>
    public const string FeedFileName = "release-feed.json";

    private static readonly string[] Flags = ["--parent-pid", "--msi", "--sha256", "--size", "--version", "--relaunch"];

    private UpdaterCommand(IReadOnlyList<string> arguments, int parentPid, string msiPath, string sha256, long size, Version version, bool relaunch)
    {
        Arguments = arguments;
        ParentPid = parentPid;
        MsiPath = msiPath;
        Sha256 = sha256;
        Size = size;
        Version = version;
        Relaunch = relaunch;
    }

    public IReadOnlyList<string> Arguments { get; }
    public int ParentPid { get; }
    public string MsiPath { get; }
    public string Sha256 { get; }
    public long Size { get; }
    public Version Version { get; }
    public bool Relaunch { get; }

    /// <summary>Strict <c>x.y.z</c>, no leading zeros.</summary>
    public static Version ParseVersion(string text)
    {
        if (!Regex.IsMatch(text, "\\A(0|[1-9][0-9]{0,8})\\.(0|[1-9][0-9]{0,8})\\.(0|[1-9][0-9]{0,8})\\z"))
            throw new FormatException("Expected a version x.y.z.");
        var parts = text.Split('.').Select(p => int.Parse(p, NumberStyles.None, CultureInfo.InvariantCulture)).ToArray();
        return new Version(parts[0], parts[1], parts[2]);
    }

    /// <summary>Throws <see cref="ArgumentException" /> for a missing, repeated or unknown flag or a bad value.</summary>
    public static UpdaterCommand Parse(string[] args, string localAppData)
    {
        if (args.Length != Flags.Length * 2) throw new ArgumentException("Unexpected updater arguments.");
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var i = 0; i < args.Length; i += 2)
            if (!Flags.Contains(args[i]) || !values.TryAdd(args[i], args[i + 1]))
                throw new ArgumentException("Unknown or repeated updater flag.");
        try
        {
            var pid = int.Parse(values["--parent-pid"], NumberStyles.None, CultureInfo.InvariantCulture);
            var size = long.Parse(values["--size"], NumberStyles.None, CultureInfo.InvariantCulture);
            var msi = values["--msi"];
            var updates = Path.Combine(Path.GetFullPath(localAppData), "Evnevan", "Updates") + Path.DirectorySeparatorChar;
            if (pid <= 0 || size is < 1 or > 536870912 || !Regex.IsMatch(values["--sha256"], "\\A[0-9a-fA-F]{64}\\z") ||
                values["--relaunch"] is not ("0" or "1") || !Path.IsPathFullyQualified(msi) || Path.GetFullPath(msi) != msi ||
                !msi.StartsWith(updates, StringComparison.OrdinalIgnoreCase) ||
                !msi.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Invalid updater argument.");
            return new UpdaterCommand(args.ToArray(), pid, msi, values["--sha256"], size, ParseVersion(values["--version"]),
                values["--relaunch"] == "1");
        }
        catch (Exception exception) when (exception is FormatException or OverflowException)
        {
            throw new ArgumentException("Invalid updater argument.", exception);
        }
    }
}
