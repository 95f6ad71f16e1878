using System;
using System.Security;
using Microsoft.Win32;

namespace Evnevan.Desktop.Shell;

// The one reader and writer of the current user's Run key.
internal sealed class WindowsRunKey : IStartupRegistry
{
    internal const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public string Read(string name)
    {
        // Opened read-only. A missing key, or a value that is not a string, reads as null.
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
        return key?.GetValue(name) as string;
    }

    public void Write(string name, string command)
    {
        // CreateSubKey opens the key writable, making it first if it is absent.
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath, true);
        key.SetValue(name, command, RegistryValueKind.String);
    }

    // Deleting an absent value, or one under a missing key, is not an error.
    public void Delete(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath, true);
        key?.DeleteValue(name, false);
    }
}
