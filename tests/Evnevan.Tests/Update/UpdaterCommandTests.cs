/*
 * Checks how UpdaterCommand.Parse reads the argument list the app hands to the updater: flag and
 * value pairs for the parent pid, package path, hash, size, version and relaunch, checked against
 * a LocalAppData root. Args builds a valid list and swaps one value, and each test expects a bad
 * value, a package outside the updates folder, or a repeated or unknown flag to throw
 * ArgumentException. InstallResultTests maps installer exit codes to result kinds.
 */
using Evnevan.Update;

namespace Evnevan.Tests.Update;

public sealed class UpdaterCommandTests
{
    /// <summary>
    /// Parse takes this root as a parameter, so the tests use a temporary path and never the real
    /// folder.
    /// </summary>
    private static readonly string LocalAppData = Path.Combine(Path.GetTempPath(), "local");
    private static readonly string Msi = Path.Combine(LocalAppData, "Evnevan", "Updates", "op", "Evnevan-2.1.0.msi");
    /// <summary>
    /// Sixty-four hex characters, the length of a SHA-256 digest in hex; the short "abc" in the
    /// theory is refused.
    /// </summary>
    private static readonly string Hash = new('a', 64);

    private static string[] Args(string flag = "", string value = "")
    {
        string[] args = ["--parent-pid", "42", "--msi", Msi, "--sha256", Hash, "--size", "100", "--version", "2.1.0", "--relaunch", "1"];
        // With the default empty flag IndexOf returns -1, so the list stays valid; otherwise the
        // value right after the flag is replaced.
        var at = Array.IndexOf(args, flag);
        if (at >= 0) args[at + 1] = value;
        return args;
    }

    [Fact]
    public void The_app_handoff_parses()
    {
        var command = UpdaterCommand.Parse(Args(), LocalAppData);

        // The path, size, version and relaunch flag come back typed, with relaunch "1" read as
        // true.
        Assert.Equal((42, Msi, 100L, new Version(2, 1, 0), true),
            (command.ParentPid, command.MsiPath, command.Size, command.Version, command.Relaunch));
    }

    /// <summary>
    /// Refused values include a pid of zero or below, a size in exponent form or zero, a short
    /// hash, a version without exactly three parts or with a leading zero, a relaunch other than 1,
    /// and a relative package path.
    /// </summary>
    [Theory]
    [InlineData("--parent-pid", "-3")]
    [InlineData("--parent-pid", "0")]
    [InlineData("--size", "1e3")]
    [InlineData("--size", "0")]
    [InlineData("--sha256", "abc")]
    [InlineData("--version", "2.1")]
    [InlineData("--version", "2.1.0.4")]
    [InlineData("--version", "02.1.0")]
    [InlineData("--relaunch", "yes")]
    [InlineData("--msi", "relative.msi")]
    public void A_bad_value_is_refused(string flag, string value) =>
        Assert.Throws<ArgumentException>(() => UpdaterCommand.Parse(Args(flag, value), LocalAppData));

    [Fact]
    public void A_package_outside_the_updates_folder_is_refused()
    {
        // The ".." climbs out of Updates, so a path that starts under the folder still lands
        // outside it.
        var elsewhere = Path.Combine(LocalAppData, "Evnevan", "Updates", "..", "x.msi");
        Assert.Throws<ArgumentException>(() => UpdaterCommand.Parse(Args("--msi", elsewhere), LocalAppData));
        Assert.Throws<ArgumentException>(() => UpdaterCommand.Parse(Args("--msi", Path.Combine(LocalAppData, "x.msi")), LocalAppData));
    }

    [Fact]
    public void A_repeated_or_unknown_flag_is_refused()
    {
        var repeated = Args();
        // Index 10 holds --relaunch, so writing --size there repeats the size flag and leaves "1"
        // as its value.
        repeated[10] = "--size";
        Assert.Throws<ArgumentException>(() => UpdaterCommand.Parse(repeated, LocalAppData));
        var unknown = Args();
        unknown[10] = "--quiet";
        Assert.Throws<ArgumentException>(() => UpdaterCommand.Parse(unknown, LocalAppData));
    }
}

public sealed class InstallResultTests
{
    /// <summary>
    /// Each exit code in the rows maps to its kind, and two different codes both give
    /// RestartRequired.
    /// </summary>
    [Theory]
    [InlineData(0, UpdateInstallResultKind.Success)]
    [InlineData(1602, UpdateInstallResultKind.Cancelled)]
    [InlineData(1618, UpdateInstallResultKind.ElevationRequired)]
    [InlineData(3010, UpdateInstallResultKind.RestartRequired)]
    [InlineData(1641, UpdateInstallResultKind.RestartRequired)]
    [InlineData(1603, UpdateInstallResultKind.Failed)]
    public void Installer_exit_codes_map_to_results(int exitCode, UpdateInstallResultKind kind) =>
        Assert.Equal(kind, UpdateInstallResult.KindOf(exitCode));
}
