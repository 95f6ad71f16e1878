using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Evnevan.Desktop;

public sealed record ProtocolStatus(bool Eligible, bool Registered, bool RobloxDefault, bool RobloxPlayerDefault, string? Reason, bool DefaultStatusKnown = true);
public sealed record RegistryItem(string Name, RegistryValueKind Kind, object Data)
{
    /// <summary>
    /// Values are equal only when name (ignoring case), kind and described data all agree.
    /// </summary>
    public bool SameAs(RegistryItem? other) => other is not null && string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase) && Kind == other.Kind && Describe() == other.Describe();
    public string Describe() => Kind + ":" + Data switch
    {
        string s => s,
        string[] values => string.Join("\u0001", values),
        byte[] bytes => Convert.ToBase64String(bytes),
        int value => value.ToString(System.Globalization.CultureInfo.InvariantCulture),
        long value => value.ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => "?" + Data.GetType().Name
    };
}

public sealed class ProtocolRegistration
{
    public const string ApplicationName = "Evnevan Player";
    public const string RobloxProgId = "Evnevan.Player.Roblox";
    public const string RobloxPlayerProgId = "Evnevan.Player.RobloxPlayer";
    public const string CapabilitiesPath = @"Software\Evnevan\Player\Capabilities";
    private const string OwnerName = "EvnevanOwner";
    private const string ExecutableName = "EvnevanExecutable";
    private const string RegisteredApplicationsPath = @"Software\RegisteredApplications";
    private const int NoAssociationHResult = unchecked((int)0x80070483);
    private const string RobloxClassPath = @"Software\Classes\" + RobloxProgId;
    private const string RobloxPlayerClassPath = @"Software\Classes\" + RobloxPlayerProgId;
    private const string UrlAssociationsPath = CapabilitiesPath + @"\UrlAssociations";
    private const string RobloxScheme = "roblox";
    private const string RobloxPlayerScheme = "roblox-player";

    /// <summary>
    /// Children come before parents, so that by the time a parent is pruned its subkeys are already
    /// gone.
    /// </summary>
    private static readonly string[] PrunablePaths =
    [
        RobloxClassPath + @"\shell\open\command", RobloxClassPath + @"\shell\open", RobloxClassPath + @"\shell", RobloxClassPath + @"\DefaultIcon", RobloxClassPath,
        RobloxPlayerClassPath + @"\shell\open\command", RobloxPlayerClassPath + @"\shell\open", RobloxPlayerClassPath + @"\shell", RobloxPlayerClassPath + @"\DefaultIcon", RobloxPlayerClassPath,
        UrlAssociationsPath, CapabilitiesPath
    ];

    private readonly InstalledIdentity identity;
    private readonly Func<bool> selectedManagedPlayerIsVerified;
    private readonly IProtocolRegistry registry;
    private readonly IProtocolAssociationReader associations;
    private readonly Action notifyAssociationsChanged;
    /// <summary>
    /// Serializes registration, removal and status reads, so a query never sees a half-written
    /// registration from this instance.
    /// </summary>
    private readonly object gate = new();

    public ProtocolRegistration(InstalledIdentity identity, Func<bool> selectedManagedPlayerIsVerified, IProtocolRegistry registry, IProtocolAssociationReader associations, Action notifyAssociationsChanged)
    {
        this.identity = identity ?? throw new ArgumentNullException(nameof(identity));
        this.selectedManagedPlayerIsVerified = selectedManagedPlayerIsVerified ?? throw new ArgumentNullException(nameof(selectedManagedPlayerIsVerified));
        this.registry = registry ?? throw new ArgumentNullException(nameof(registry));
        this.associations = associations ?? throw new ArgumentNullException(nameof(associations));
        this.notifyAssociationsChanged = notifyAssociationsChanged ?? throw new ArgumentNullException(nameof(notifyAssociationsChanged));
    }

    [SupportedOSPlatform("windows")]
    public static ProtocolRegistration ForCurrentInstallation(Func<bool> selectedManagedPlayerIsVerified) => new(InstalledIdentity.FromCurrentProcess(), selectedManagedPlayerIsVerified, new WindowsProtocolRegistry(), new WindowsProtocolAssociations(), WindowsShellAssociations.NotifyChanged);

    public ProtocolStatus RegisterCandidate() { lock (gate) {
        var reason = IneligibilityReason();
        if (reason is not null) throw new InvalidOperationException(reason);
        var values = DesiredValues();
        foreach (var value in values)
        {
            var current = registry.Read(value.Path, value.Name);
            // Every value is checked before any write. A value that exists with different data
            // means another installation owns it, so the call refuses without changing anything.
            if (current is not null && !SameValue(current, value.Value, value.Name)) throw new InvalidOperationException("An existing Evnevan link registration belongs to another installation. Repair or remove it before registering again.");
        }
        // Snapshot the keys that already exist before writing, so that a rollback prunes only keys
        // this call created.
        var previouslyExistingKeys = PrunablePaths.Where(registry.KeyExists).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var attempted = new List<RegistryValue>();
        try
        {
            // Only missing values are written. Each value is recorded before its write, so a write
            // that throws partway is still rolled back. DeleteIfEquals removes it only if the
            // stored data matches.
            foreach (var value in values) if (registry.Read(value.Path, value.Name) is null) { attempted.Add(value); registry.Write(value.Path, value.Name, value.Value); }
        }
        catch (Exception exception)
        {
            try { RollBack(attempted, previouslyExistingKeys); }
            catch (Exception rollback) { throw new AggregateException("Evnevan link registration failed and needs repair; unrelated handlers were not changed.", exception, rollback); }
            // Rethrow keeps the original stack. The AggregateException above is used only when the
            // rollback itself also fails.
            throw;
        }
        if (attempted.Count > 0) notifyAssociationsChanged();
        return QueryStatusCore();
    } }

    public ProtocolStatus UnregisterCandidate() { lock (gate) {
        // Refuse while either scheme is still the default. Otherwise Windows would keep naming a
        // ProgID whose keys were removed.
        if (IsDefault(RobloxScheme, RobloxProgId) | IsDefault(RobloxPlayerScheme, RobloxPlayerProgId)) throw new InvalidOperationException("Choose a different Roblox link handler in Windows Default Apps before removing Evnevan.");
        var values = DesiredValues();
        // Ownership is read before any deletion, because the deletions remove the owner markers
        // these checks depend on.
        var ownedClasses = new[] { RobloxClassPath, RobloxPlayerClassPath }.Where(IsOwnedClass).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var ownsCapabilities = IsOwnedRoot(CapabilitiesPath);
        var changed = false;
        // The RegisteredApplications entry goes first, and only while it still points at
        // CapabilitiesPath. Windows then stops listing the application before its capabilities
        // disappear.
        if (ownsCapabilities)
            changed |= DeleteIfEquals(new(RegisteredApplicationsPath, ApplicationName, CapabilitiesPath));
        // Values are deleted in reverse write order, so each root's owner and executable markers
        // go last. Values under roots this installation does not own stay untouched.
        foreach (var value in values.AsEnumerable().Reverse())
            if (value.Path != RegisteredApplicationsPath &&
                (!value.Path.StartsWith(CapabilitiesPath, StringComparison.OrdinalIgnoreCase) || ownsCapabilities) &&
                (!Under(value.Path, RobloxClassPath) || ownedClasses.Contains(RobloxClassPath)) &&
                (!value.Path.StartsWith(RobloxPlayerClassPath, StringComparison.OrdinalIgnoreCase) || ownedClasses.Contains(RobloxPlayerClassPath)))
                changed |= DeleteIfEquals(value);
        // DeleteKeyIfEmpty leaves any key that still holds values, so keys shared with other
        // handlers survive.
        PruneOwnedKeys(canPrune: path =>
            (ownsCapabilities && path.StartsWith(CapabilitiesPath, StringComparison.OrdinalIgnoreCase)) ||
            (ownedClasses.Contains(RobloxClassPath) && Under(path, RobloxClassPath)) ||
            (ownedClasses.Contains(RobloxPlayerClassPath) && path.StartsWith(RobloxPlayerClassPath, StringComparison.OrdinalIgnoreCase)));
        if (changed) notifyAssociationsChanged();
        return QueryStatusCore();
    } }

    public ProtocolStatus QueryStatus() { lock (gate) { return QueryStatusCore(); } }

    /// <summary>Which handler currently opens <c>roblox-player</c> links.</summary>
    public string RobloxPlayerHandler() { lock (gate) { return Opener(RobloxPlayerScheme, registry, associations).Handler; } }

    /// <summary>The handler of `scheme`'s opener and whether Windows associated the scheme with a class other than the
    /// scheme's own key.</summary>
    internal static (string Handler, bool External) Opener(string scheme, IProtocolRegistry registry, IProtocolAssociationReader associations)
    {
        var own = scheme == RobloxPlayerScheme ? RobloxPlayerProgId : RobloxProgId;
        string? progId;
        try { progId = associations.CurrentProgId(scheme); }
        catch (Exception exception) when (exception is COMException or PlatformNotSupportedException or InvalidOperationException or InvalidCastException) { progId = null; }
        if (string.Equals(progId, own, StringComparison.OrdinalIgnoreCase)) return (RobloxLinkHandlers.Evnevan, External: false);
        // Fall back to the legacy classes key itself (`roblox` / `roblox-player`), not a guessed `Evnevan.Player.…` ProgID.
        progId = string.IsNullOrEmpty(progId) ? scheme : progId;
        // `External` only when Windows named a class other than the scheme's own key.
        var external = !string.Equals(progId, scheme, StringComparison.OrdinalIgnoreCase);
        // A ProgID containing a separator does not name a single key under Software\Classes. It is
        // reported as Other without being read.
        if (progId.Contains('\\') || progId.Contains('/'))
            return (RobloxLinkHandlers.Other, external);
        var command = registry.Read(@"Software\Classes\" + progId + @"\shell\open\command", "");
        if (string.IsNullOrWhiteSpace(command))
            return (external ? RobloxLinkHandlers.Other : null, external);
        return (RobloxLinkHandlers.Of(command), external);
    }

    private ProtocolStatus QueryStatusCore()
    {
        var reason = IneligibilityReason();
        var eligible = reason is null;
        // Registered means every desired value is present with equal data. A single missing value
        // makes it false.
        var registered = DesiredValues().All(entry => SameValue(registry.Read(entry.Path, entry.Name), entry.Value, entry.Name));
        bool robloxDefault, robloxPlayerDefault;
        var defaultStatusKnown = true;
        try
        {
            robloxDefault = IsDefault(RobloxScheme, RobloxProgId);
            robloxPlayerDefault = IsDefault(RobloxPlayerScheme, RobloxPlayerProgId);
        }
        catch (Exception exception) when (exception is COMException or PlatformNotSupportedException or InvalidOperationException)
        {
            robloxDefault = robloxPlayerDefault = false;
            defaultStatusKnown = false;
            // An ineligibility reason takes precedence over this message.
            reason ??= "Windows default-app status is unavailable; check Default Apps before changing the registration.";
        }
        return new(eligible, registered, robloxDefault, robloxPlayerDefault, reason, defaultStatusKnown);
    }

    private bool IsDefault(string scheme, string progId)
    {
        try { return string.Equals(associations.CurrentProgId(scheme), progId, StringComparison.OrdinalIgnoreCase); }
        catch (COMException exception) when (exception.HResult == NoAssociationHResult) { return false; }
    }

    private string? IneligibilityReason()
    {
        // The path is written into the open command and icon. It must also end in Evnevan.exe so
        // that RobloxLinkHandlers.Of classifies the command as Evnevan.
        if (!identity.IsInstalled || string.IsNullOrWhiteSpace(identity.ExecutablePath) || !Path.IsPathFullyQualified(identity.ExecutablePath) || !File.Exists(identity.ExecutablePath)
            || !string.Equals(Path.GetFileName(identity.ExecutablePath), "Evnevan.exe", StringComparison.OrdinalIgnoreCase)) return "Install Evnevan Player with the stable Windows installer to offer browser Play links.";
        if (!selectedManagedPlayerIsVerified()) return "Select a verified Evnevan-managed Roblox Player before offering browser Play links.";
        return null;
    }

    private RegistryValue[] DesiredValues()
    {
        var executable = identity.ExecutablePath;
        // For C:\Apps\Evnevan.exe this gives "C:\Apps\Evnevan.exe" "%1", and the icon becomes
        // "C:\Apps\Evnevan.exe",0. Windows substitutes the link for %1.
        var command = "\"" + executable + "\" \"%1\"";
        var icon = "\"" + executable + "\",0";
        return
        [
            new(RobloxClassPath, OwnerName, ApplicationName), new(RobloxClassPath, ExecutableName, executable), new(RobloxClassPath, "", "Evnevan Player Roblox link"), new(RobloxClassPath, "URL Protocol", ""), new(RobloxClassPath + @"\DefaultIcon", "", icon), new(RobloxClassPath + @"\shell\open\command", "", command),
            new(RobloxPlayerClassPath, OwnerName, ApplicationName), new(RobloxPlayerClassPath, ExecutableName, executable), new(RobloxPlayerClassPath, "", "Evnevan Player Roblox link"), new(RobloxPlayerClassPath, "URL Protocol", ""), new(RobloxPlayerClassPath + @"\DefaultIcon", "", icon), new(RobloxPlayerClassPath + @"\shell\open\command", "", command),
            new(CapabilitiesPath, OwnerName, ApplicationName), new(CapabilitiesPath, ExecutableName, executable), new(CapabilitiesPath, "ApplicationName", ApplicationName), new(CapabilitiesPath, "ApplicationDescription", "Launch Roblox Play links with a Evnevan-managed Player."),
            new(UrlAssociationsPath, RobloxScheme, RobloxProgId), new(UrlAssociationsPath, RobloxPlayerScheme, RobloxPlayerProgId), new(RegisteredApplicationsPath, ApplicationName, CapabilitiesPath),
        ];
    }

    /// <summary>
    /// A root counts as owned only when both the owner marker and this installation's executable
    /// path match. The path comparison ignores case.
    /// </summary>
    private bool IsOwnedRoot(string path) => registry.Read(path, OwnerName) == ApplicationName && string.Equals(registry.Read(path, ExecutableName), identity.ExecutablePath, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A class additionally needs this installation's exact open command.
    /// </summary>
    private bool IsOwnedClass(string path) => IsOwnedRoot(path) && string.Equals(registry.Read(path + @"\shell\open\command", ""), "\"" + identity.ExecutablePath + "\" \"%1\"", StringComparison.Ordinal);
    /// <summary>
    /// The key itself or one below it; a bare prefix would take the player class for the plain one.
    /// </summary>
    private static bool Under(string path, string root) =>
        path.Equals(root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(root + @"\", StringComparison.OrdinalIgnoreCase);
    private bool DeleteIfEquals(RegistryValue value)
    {
        if (!SameValue(registry.Read(value.Path, value.Name), value.Value, value.Name)) return false;
        registry.DeleteValue(value.Path, value.Name);
        return true;
    }

    private void RollBack(IEnumerable<RegistryValue> attempted, HashSet<string> previouslyExistingKeys)
    {
        foreach (var value in attempted.Reverse()) DeleteIfEquals(value);
        PruneOwnedKeys(previouslyExistingKeys);
    }

    private void PruneOwnedKeys(HashSet<string>? preserve = null, Func<string, bool>? canPrune = null)
    {
        foreach (var path in PrunablePaths)
            if ((preserve is null || !preserve.Contains(path)) && (canPrune is null || canPrune(path))) registry.DeleteKeyIfEmpty(path);
    }

    /// <summary>
    /// Only the executable path is compared without case. Every other value must match exactly.
    /// </summary>
    private static bool SameValue(string? current, string desired, string name) =>
        current is not null && string.Equals(current, desired, name == ExecutableName ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    private sealed record RegistryValue(string Path, string Name, string? Value);
}

/// <summary>Classifies a Roblox link command line by the program it launches (the executable's file name, case-insensitive).</summary>
public static class RobloxLinkHandlers
{
    public const string Evnevan = "evnevan";
    public const string Bloxstrap = "bloxstrap";
    public const string Fishstrap = "fishstrap";
    public const string Roblox = "roblox";
    public const string Other = "other";

    /// <summary>The program a Roblox command invokes: the quoted prefix of `"&lt;program&gt;" &lt;args&gt;`, else the first token.</summary>
    public static string ProgramOf(string command)
    {
        ArgumentNullException.ThrowIfNull(command);
        var trimmed = command.Trim();
        // An unquoted command is cut at its first space. A quoted one is taken up to the closing
        // quote, or to the end when that quote is missing.
        if (!trimmed.StartsWith('"')) return trimmed.Split(' ')[0];
        return trimmed[1..].Split('"')[0];
    }

    /// <summary>
    /// An empty program name yields Other.
    /// </summary>
    public static string Of(string command) => Path.GetFileName(ProgramOf(command)).ToLowerInvariant() switch
    {
        "evnevan.exe" => Evnevan,
        "bloxstrap.exe" => Bloxstrap,
        "fishstrap.exe" => Fishstrap,
        "robloxplayerbeta.exe" or "robloxplayerlauncher.exe" or "robloxplayerinstaller.exe" => Roblox,
        _ => Other,
    };
}
/// <summary>Reads the command registered for `roblox` link launches, returning null when it cannot be read.</summary>
public sealed class RobloxLinkReader
{
    private readonly Func<string?> read;

    internal RobloxLinkReader(Func<string?> read)
    {
        this.read = read;
    }

    /// <summary>
    /// Any failure except out-of-memory is reported as null, meaning unreadable.
    /// </summary>
    public string? Read() { try { return read(); } catch (Exception exception) when (exception is not OutOfMemoryException) { return null; } }
}
#pragma warning restore CA1416
