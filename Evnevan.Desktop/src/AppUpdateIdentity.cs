using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Evnevan.Update;

namespace Evnevan.Desktop;

/// <summary>
/// Decides whether this process is the per-user MSI install that may update in place.
/// </summary>
public sealed class AppUpdateIdentity
{
    // The MSI's upgrade code: the same across versions, so it finds every installed release.
    public const string UpgradeCode = "{D4F8A679-B253-4E3B-9481-6AF94B655212}";

    private readonly Func<InstalledIdentity> installed;
    private readonly Func<bool> registrationMatches;
    private readonly Func<string, bool> signatureMatches;
    private readonly string localAppData;

    [DllImport("msi.dll", EntryPoint = "MsiEnumRelatedProductsW", CharSet = CharSet.Unicode)]
    private static extern uint MsiEnumRelatedProducts(string upgradeCode, uint reserved, uint index,
        StringBuilder productCode);

    [DllImport("msi.dll", EntryPoint = "MsiGetProductInfoExW", CharSet = CharSet.Unicode)]
    private static extern uint MsiGetProductInfoEx(string productCode, string? userSid, uint context,
        string property, StringBuilder value, ref uint length);

    public AppUpdateIdentity(InstalledIdentity installed, Func<bool> registrationMatches,
        Func<string, bool> signatureMatches) : this(() => installed, registrationMatches,
            signatureMatches, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))
    {
    }

    internal AppUpdateIdentity(InstalledIdentity installed, Func<bool> registrationMatches,
        Func<string, bool> signatureMatches, string localAppData) : this(() => installed,
            registrationMatches, signatureMatches, localAppData)
    {
    }

    private AppUpdateIdentity(Func<InstalledIdentity> installed, Func<bool> registrationMatches,
        Func<string, bool> signatureMatches, string localAppData)
    {
        this.installed = installed;
        this.registrationMatches = registrationMatches;
        this.signatureMatches = signatureMatches;
        this.localAppData = localAppData;
    }

    /// <summary>
    /// Re-evaluated on every read, so the path, link, registration and signature checks all run
    /// again each time.
    /// </summary>
    public bool Eligible => IsEligible(installed(), registrationMatches, signatureMatches,
        localAppData);

    public static bool IsEligible(InstalledIdentity installed, Func<bool> registrationMatches,
        Func<string, bool> signatureMatches) => IsEligible(installed, registrationMatches,
            signatureMatches, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

    internal static bool IsEligible(InstalledIdentity installed, Func<bool> registrationMatches,
        Func<string, bool> signatureMatches, string localAppData)
    {
        try
        {
            var perUserRoot = Path.Combine(Path.GetFullPath(localAppData), "Programs", "Evnevan Player");
            var perUserExe = Path.Combine(perUserRoot, "Evnevan.exe");
            // The copy must be marked installed, sit at exactly the per-user path, and exist on
            // disk.
            if (!installed.IsInstalled ||
                !string.Equals(Path.GetFullPath(installed.ExecutablePath), perUserExe,
                    StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(installed.ExecutablePath))
            {
                return false;
            }

            // A link anywhere along the path could send this process outside the folder the
            // per-user MSI installs to, so any reparse point disqualifies it.
            for (var path = Path.GetFullPath(installed.ExecutablePath);
                 path is not null;
                 path = Path.GetDirectoryName(path))
            {
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                {
                    return false;
                }
            }

            // The registration and signature checks run last, only after the path checks pass.
            return registrationMatches() && signatureMatches(installed.ExecutablePath);
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or ArgumentException or
                  InvalidDataException or System.Security.Cryptography.CryptographicException or
                  ExternalException or InvalidOperationException or NotSupportedException)
        {
            // Any of these failures means not eligible.
            return false;
        }
    }

    public static AppUpdateIdentity FromCurrentProcess() => new(
        InstalledIdentity.FromCurrentProcess,
        HasPerUserMsiRegistration,
        path =>
        {
            var launcher = new WindowsAppLauncher(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                UpdateRuntimeTrust.Publisher);
            // Throws when validation fails. IsEligible reads the listed exception types as not
            // eligible.
            launcher.ValidateFixedPath(path);
            return true;
        },
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

    // Asks Windows whether THIS user has a completed Evnevan registration, keyed on the upgrade
    // code. Only ERROR_SUCCESS continues the enumeration and any other code ends it, so a call
    // failing mid-enumeration never counts as a registration.
    internal static bool HasPerUserMsiRegistration()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        // At most 256 related products are examined. If none matches, the result is false.
        for (uint index = 0; index < 256; index++)
        {
            // A product code is a braced GUID: 38 characters plus the terminator.
            var code = new StringBuilder(39);
            if (MsiEnumRelatedProducts(UpgradeCode, 0, index, code) != 0)
            {
                return false;
            }

            // The two per-user contexts, managed and unmanaged; a per-machine install is not
            // asked about.
            foreach (var scope in new uint[] { 1, 2 })
            {
                var state = new StringBuilder(16);
                // In/out: the buffer size going in, the value length coming back.
                uint size = 16;
                if (MsiGetProductInfoEx(code.ToString(), null, scope, "State", state,
                        ref size) is 0 && state.ToString() == "5")
                {
                    return true;
                }
            }
        }

        return false;
    }
}
