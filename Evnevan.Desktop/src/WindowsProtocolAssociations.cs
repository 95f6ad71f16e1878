/*
 * Asks Windows which ProgID currently handles one of two accepted URL schemes. It creates the
 * association COM object from its class id and calls QueryCurrentDefault through a declared
 * interface. The returned string is copied out and its native memory freed, and the COM object is
 * released on every path.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Evnevan.Desktop;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsProtocolAssociations : IProtocolAssociationReader
{
    private static readonly Guid ClassId = new("591209C7-767B-42B2-9FBA-44EE4615F2C7");

    public string? CurrentProgId(string scheme)
    {
        // Only these two schemes are accepted; any other value, including an empty string, throws
        // before any COM work is done.
        if (scheme is not "roblox" and not "roblox-player")
        {
            throw new System.ArgumentException("Unsupported protocol.", nameof(scheme));
        }

        // With throwOnError set to true, a missing class registration throws here instead of
        // returning null.
        var type = Type.GetTypeFromCLSID(ClassId, true) ??
            throw new COMException("Windows association query is unavailable.");
        var instance = Activator.CreateInstance(type) ??
            throw new COMException("Windows association query is unavailable.");
        try
        {
            var result = ((IApplicationAssociationRegistration)instance).QueryCurrentDefault(
                scheme, associationType: 1, associationLevel: 1, out var association);
            // A negative HRESULT signals failure and is turned into the matching .NET exception.
            if (result < 0)
            {
                Marshal.ThrowExceptionForHR(result);
            }

            try
            {
                // The string is allocated by COM. It is copied before the finally block frees it,
                // so the returned value stays valid.
                return association == IntPtr.Zero ? null : Marshal.PtrToStringUni(association);
            }
            finally
            {
                if (association != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(association);
                }
            }
        }
        finally
        {
            Marshal.ReleaseComObject(instance);
        }
    }

    /// <summary>
    /// PreserveSig keeps the raw HRESULT as the return value, which is why the caller checks it by
    /// hand.
    /// </summary>
    [ComImport]
    [Guid("4E530B0A-E611-4C77-A3AC-9031D022281B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IApplicationAssociationRegistration
    {
        [PreserveSig]
        int QueryCurrentDefault(
            [MarshalAs(UnmanagedType.LPWStr)] string query,
            int associationType,
            int associationLevel,
            out nint association);
    }
}
