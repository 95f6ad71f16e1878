using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using Evnevan.Desktop.Rpc;

namespace Evnevan.Desktop.Shell;

// Closes or lists the main windows of the running Roblox players.
public sealed class RobloxWindows
{
    // The process name of the Roblox player.
    internal const string ProcessName = "RobloxPlayerBeta";

    private readonly Func<IReadOnlyList<IPlayer>> list;

    // The seam a test replaces with its own players.
    internal RobloxWindows(Func<IReadOnlyList<IPlayer>> list)
    {
        this.list = list;
    }

    // True when at least one standing window accepted the request to close.
    // A window can close between the snapshot and the request; that is
    // ignored. The snapshot is disposed either way.
    public bool CloseAll()
    {
        // Each call takes a fresh snapshot of the running players, and this method owns it.
        var players = list();
        try
        {
            var closed = false;
            foreach (var player in players)
            {
                try
                {
                    // Players without a main window are not asked. CloseMainWindow only sends the
                    // close request and reports whether it was sent.
                    if (player.HasWindow && player.CloseMainWindow())
                    {
                        closed = true;
                    }
                }
                catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
                {
                    // Gone between the snapshot and the request.
                }
            }

            return closed;
        }
        finally
        {
            // Each Process in the snapshot holds a handle. It is disposed even if an exception
            // outside the caught kinds escapes.
            foreach (var player in players)
            {
                player.Dispose();
            }
        }
    }

    // The main window of every running player; a process whose
    // MainWindowHandle is zero has none and is skipped.
    public IReadOnlyList<nint> MainWindows()
    {
        var players = list();
        try
        {
            var windows = new List<nint>();
            foreach (var player in players)
            {
                try
                {
                    // This is only a handle value. The window may be gone by the time a caller
                    // uses it.
                    var window = player.MainWindow;
                    if (window != nint.Zero)
                    {
                        windows.Add(window);
                    }
                }
                catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
                {
                    // Gone between the snapshot and the request.
                }
            }

            return windows;
        }
        finally
        {
            foreach (var player in players)
            {
                player.Dispose();
            }
        }
    }

    public static RobloxWindows For(HostContext context)
    {
        return context.Shared(_ => OnThisPC);
    }

    /// <summary>
    /// GetProcessesByName takes the name without ".exe". Each call builds a new array of players.
    /// </summary>
    public static RobloxWindows OnThisPC { get; } = new(
        () => Process.GetProcessesByName(ProcessName)
            .Select(process => (IPlayer)new RunningPlayer(process))
            .ToArray());

    private sealed class RunningPlayer : IPlayer
    {
        private readonly Process process;

        public RunningPlayer(Process process)
        {
            this.process = process;
        }

        public bool HasWindow => MainWindow != nint.Zero;

        public nint MainWindow => process.MainWindowHandle;

        public bool CloseMainWindow() => process.CloseMainWindow();

        public void Dispose() => process.Dispose();
    }

    internal interface IPlayer : IDisposable
    {
        bool HasWindow { get; }

        nint MainWindow { get; }

        bool CloseMainWindow();
    }
}
