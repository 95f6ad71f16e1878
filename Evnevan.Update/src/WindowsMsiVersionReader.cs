/*
 * Reads the product version from an MSI package through the Windows Installer COM automation
 * object, called by late binding. It opens the package database and requires the product name,
 * upgrade code and per-user install properties to match before it parses ProductVersion. The local
 * Property function queries the package's Property table for one value, and the finally blocks
 * release each COM object created.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace Evnevan.Update;

public sealed class WindowsMsiVersionReader : IMsiVersionReader
{
    public Version ReadVersion(string msiPath)
    {
        object installer = null;
        object database = null;
        try
        {
            // The true argument makes GetTypeFromProgID throw when the Windows Installer ProgID is
            // not registered.
            installer = Activator.CreateInstance(Type.GetTypeFromProgID("WindowsInstaller.Installer", true));
            // Open mode 0 opens the database read-only.
            database = installer.GetType().InvokeMember("OpenDatabase", System.Reflection.BindingFlags.InvokeMethod, null, installer, new object[] { msiPath, 0 });
            // Property returns "" for a missing row, so ALLUSERS must be absent or empty; the
            // upgrade code match ignores case.
            var identity = Property("ProductName") == "Evnevan Player" &&
                string.Equals(Property("UpgradeCode"), "{D4F8A679-B253-4E3B-9481-6AF94B655212}", StringComparison.OrdinalIgnoreCase) &&
                Property("ALLUSERS") == "";
            if (identity)
            {
                var scope = Property("MSIINSTALLPERUSER");
                // MSIINSTALLPERUSER may be absent or "1"; any other value, for example "0", fails.
                identity = scope == "" || scope == "1";
            }

            if (!identity) throw new InvalidDataException("MSI identity or per-user scope is invalid.");
            return UpdaterCommand.ParseVersion(Property("ProductVersion"));
        }
        finally
        {
            // The database is released before the installer object that opened it.
            if (database != null) Marshal.FinalReleaseComObject(database);
            if (installer != null) Marshal.FinalReleaseComObject(installer);
        }

        string Property(string property)
        {
            object view = null;
            object record = null;
            try
            {
                view = database.GetType().InvokeMember("OpenView", System.Reflection.BindingFlags.InvokeMethod, null, database,
                    new object[] { "SELECT `Value` FROM `Property` WHERE `Property` = '" + property + "'" });
                view.GetType().InvokeMember("Execute", System.Reflection.BindingFlags.InvokeMethod, null, view, Array.Empty<object>());
                record = view.GetType().InvokeMember("Fetch", System.Reflection.BindingFlags.InvokeMethod, null, view, Array.Empty<object>());
                // Fetch returns null when no row matches; StringData index 1 is the first field,
                // the Value column.
                return record == null ? "" : (string)record.GetType().InvokeMember("StringData", System.Reflection.BindingFlags.GetProperty, null, record, new object[] { 1 });
            }
            finally
            {
                if (record != null) Marshal.FinalReleaseComObject(record);
                if (view != null)
                {
                    // The view is closed before its COM reference is released.
                    view.GetType().InvokeMember("Close", System.Reflection.BindingFlags.InvokeMethod, null, view, Array.Empty<object>());
                    Marshal.FinalReleaseComObject(view);
                }
            }
        }
    }
}
