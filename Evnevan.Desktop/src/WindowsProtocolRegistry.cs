/*
 * Implements the protocol registry contract on top of HKEY_CURRENT_USER. Each method opens its
 * key, does one operation and disposes the key, so no handle is kept between calls. Reads and
 * deletes treat a missing key as empty or as a no-op, while the writes create the key if it does
 * not exist.
 */
using Microsoft.Win32;

namespace Evnevan.Desktop;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsProtocolRegistry : IProtocolRegistry
{
    public bool KeyExists(string path)
    {
        using var key = Registry.CurrentUser.OpenSubKey(path, false);
        return key is not null;
    }

    public string? Read(string path, string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(path, false);
        // Returns null when the key is missing, the value is absent, or the value is not a string.
        // Environment variables such as %VAR% stay unexpanded.
        return key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
    }

    public void Write(string path, string name, string value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(path, true)
            ?? throw new System.IO.IOException("Could not create a Evnevan registry key.");
        key.SetValue(name, value, RegistryValueKind.String);
    }

    public void DeleteValue(string path, string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(path, true);
        // Does nothing when the key or the value is missing.
        key?.DeleteValue(name, throwOnMissingValue: false);
    }

    public void DeleteKeyIfEmpty(string path)
    {
        // The read-only handle is closed before DeleteSubKey runs. A key that still holds any
        // value or subkey is left in place.
        using (var key = Registry.CurrentUser.OpenSubKey(path, false))
        {
            if (key is null || key.ValueCount != 0 || key.SubKeyCount != 0)
            {
                return;
            }
        }

        Registry.CurrentUser.DeleteSubKey(path, throwOnMissingSubKey: false);
    }

    public System.Collections.Generic.IReadOnlyList<string> SubKeyNames(string path)
    {
        using var key = Registry.CurrentUser.OpenSubKey(path, false);
        return key?.GetSubKeyNames() ?? System.Array.Empty<string>();
    }

    /// <summary>
    /// Captures each value's name, kind and raw data so that WriteItem can write it back unchanged,
    /// for example to restore a value after it was overwritten.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<RegistryItem> Values(string path)
    {
        using var key = Registry.CurrentUser.OpenSubKey(path, false);
        if (key is null)
        {
            return System.Array.Empty<RegistryItem>();
        }

        var items = new System.Collections.Generic.List<RegistryItem>();
        foreach (var name in key.GetValueNames())
        {
            var kind = key.GetValueKind(name);
            // Values are not expanded here either, so expandable strings are restored with their
            // variables intact. A null result is stored as an empty byte array.
            var data = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames)
                ?? System.Array.Empty<byte>();
            items.Add(new RegistryItem(name, kind, data));
        }

        return items;
    }

    public void WriteItem(string path, RegistryItem item)
    {
        using var key = Registry.CurrentUser.CreateSubKey(path, true)
            ?? throw new System.IO.IOException("Could not create a registry key.");
        key.SetValue(item.Name, item.Data, item.Kind);
    }
}
