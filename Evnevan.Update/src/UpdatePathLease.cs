using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Evnevan.Update;

/// <summary>
/// Holds every folder from the drive root down to a directory open without delete sharing and
/// refuses reparse points, so nothing along the path can be swapped while a file in it is checked
/// and used (Windows only).
/// </summary>
public sealed class UpdatePathLease : IDisposable
{
    private const uint ReadAttributes = 0x80, ShareReadWrite = 0x3, OpenExisting = 3;
    private const uint BackupSemantics = 0x02000000, OpenReparsePoint = 0x00200000;
    private readonly List<SafeFileHandle> chain = [];

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder path, uint length, uint flags);

    public UpdatePathLease(string directory)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Update paths are held on Windows only.");
        try
        {
            var full = Path.GetFullPath(directory);
            var folders = new List<string>();
            for (var path = full; path is not null; path = Path.GetDirectoryName(path)) folders.Insert(0, path);
            foreach (var folder in folders)
            {
                var handle = CreateFile(folder, ReadAttributes, ShareReadWrite, IntPtr.Zero, OpenExisting, BackupSemantics | OpenReparsePoint, IntPtr.Zero);
                if (handle.IsInvalid) throw new IOException("An update folder could not be held.", Marshal.GetHRForLastWin32Error());
                chain.Add(handle);
                if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("An update folder is a link.");
            }
        }
        catch { Dispose(); throw; }
    }

    /// <summary>The held directory itself.</summary>
    public SafeHandle ParentHandle => chain[^1];

    /// <summary>Opens a file for reading, shared with readers only, so it cannot change while open.</summary>
    public static FileStream OpenRead(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);

    /// <summary>Throws unless <paramref name="handle" /> is the file at <paramref name="path" /> itself, not reached through a link.</summary>
    public static void AssertIdentity(string path, SafeFileHandle handle)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("File identity is checked on Windows only.");
        var final = new StringBuilder(1024);
        var length = GetFinalPathNameByHandle(handle, final, (uint)final.Capacity, 0);
        if (length == 0 || length >= final.Capacity) throw new IOException("The file's path could not be read.");
        var resolved = final.ToString();
        if (resolved.StartsWith(@"\\?\UNC\", StringComparison.Ordinal)) resolved = @"\\" + resolved[8..];
        else if (resolved.StartsWith(@"\\?\", StringComparison.Ordinal)) resolved = resolved[4..];
        if (!string.Equals(resolved, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase) ||
            (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("The file is not the one at the expected path.");
    }

    public void Dispose()
    {
        foreach (var handle in chain) handle.Dispose();
        chain.Clear();
    }
}
