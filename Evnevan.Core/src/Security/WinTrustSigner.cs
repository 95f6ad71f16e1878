using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32.SafeHandles;

namespace Evnevan.Core.Security;

/// <summary>
/// Authenticode through WinVerifyTrust on an open file handle, with revocation checked along the
/// chain, then the certificate of the primary signer. Elsewhere than Windows it refuses.
/// </summary>
public static class WinTrustSigner
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const uint UiNone = 2, RevokeWholeChain = 1, ChoiceFile = 1, StateVerify = 1, StateClose = 2;
    private const uint RevocationExcludeRoot = 0x80;

    [StructLayout(LayoutKind.Sequential)]
    private struct FileInfo
    {
        public uint Size;
        public IntPtr FilePath;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public uint Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr File;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProvFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperProvDataFromStateData(IntPtr stateData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr provData, uint signer,
        [MarshalAs(UnmanagedType.Bool)] bool counterSigner, uint counterSignerIndex);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer, uint certificate);

    /// <summary>
    /// Verifies the file open as <paramref name="handle" /> and returns its signer's certificate,
    /// which the caller disposes. Throws <see cref="InvalidDataException" /> when the signature
    /// does not verify.
    /// </summary>
    public static X509Certificate2 Verify(string path, SafeFileHandle handle)
    {
        if (!OperatingSystem.IsWindows())
            throw new InvalidDataException("Authenticode signatures can only be verified on Windows.");

        var pathText = Marshal.StringToHGlobalUni(path);
        var added = false;
        handle.DangerousAddRef(ref added);
        var file = new FileInfo
        {
            Size = (uint)Marshal.SizeOf<FileInfo>(), FilePath = pathText, File = handle.DangerousGetHandle(),
        };
        var fileBlock = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
        var action = GenericVerifyV2;
        var data = new TrustData
        {
            Size = (uint)Marshal.SizeOf<TrustData>(), UiChoice = UiNone, RevocationChecks = RevokeWholeChain,
            UnionChoice = ChoiceFile, File = fileBlock, StateAction = StateVerify, ProvFlags = RevocationExcludeRoot,
        };
        try
        {
            Marshal.StructureToPtr(file, fileBlock, false);
            var result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            if (result != 0)
                throw new InvalidDataException($"Authenticode signature is not trusted (0x{result:X8}).");
            var signer = WTHelperGetProvSignerFromChain(WTHelperProvDataFromStateData(data.StateData), 0, false, 0);
            var certificate = signer == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvCertFromChain(signer, 0);
            // CRYPT_PROVIDER_CERT: a DWORD size, then the certificate context pointer, aligned.
            var context = certificate == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr(certificate, IntPtr.Size);
            if (context == IntPtr.Zero) throw new InvalidDataException("Authenticode signer is missing.");
            return new X509Certificate2(context);
        }
        finally
        {
            if (data.StateData != IntPtr.Zero)
            {
                data.StateAction = StateClose;
                WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            }
            Marshal.FreeHGlobal(fileBlock);
            Marshal.FreeHGlobal(pathText);
            if (added) handle.DangerousRelease();
        }
    }
}
