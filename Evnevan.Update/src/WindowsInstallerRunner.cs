/*
 * Runs msiexec from the Windows system folder and returns its exit code once it finishes.
 * CreateStartInfo builds a silent install with a verbose log, and RunAsync starts and awaits it,
 * while StartAsync runs msiexec with a caller-built argument string.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Evnevan.Update;

public sealed class WindowsInstallerRunner : IInstallerRunner
{
    public static ProcessStartInfo CreateStartInfo(string msi, string log)
    {
        var info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"msiexec.exe")) { UseShellExecute = false, CreateNoWindow = true };
        // ArgumentList quotes each entry on its own, so MSI or log paths containing spaces stay
        // single arguments.
        foreach (var argument in new[] { "/i", msi, "/qn", "/norestart", "/L*V", log, "EVNEVAN_NO_LAUNCH=1" }) info.ArgumentList.Add(argument);
        return info;
    }
    public async Task<int> RunAsync(string verifiedMsiPath,string logPath)
    {
        // Process.Start can return null when no new process starts, which becomes an IOException
        // here.
        using var process=Process.Start(CreateStartInfo(verifiedMsiPath,logPath))?? throw new IOException("Installer did not start.");
        await process.WaitForExitAsync(); return process.ExitCode;
    }
    public async Task<int> StartAsync(string msiPath, string arguments, UpdatePathLease lease)
    {
        // Arguments go through as one raw string, so the caller must quote paths itself.
        using var process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe"), arguments) { UseShellExecute = false })
            ?? throw new IOException("Installer did not start.");
        await process.WaitForExitAsync(); return process.ExitCode;
    }
}
