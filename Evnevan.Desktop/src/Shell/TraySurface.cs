using System;
using System.Windows.Threading;

namespace Evnevan.Desktop.Shell;

// Passes a notice to the tray icon on the dispatcher that owns it.
internal sealed class TraySurface : INotificationSurface
{
    private readonly TrayIcon tray;
    private readonly Dispatcher dispatcher;

    public TraySurface(TrayIcon tray, Dispatcher dispatcher)
    {
        this.tray = tray;
        this.dispatcher = dispatcher;
    }

    public void Show(string title, string text)
    {
        // BeginInvoke returns at once, so a caller on any thread never waits for the tray. The
        // notice runs later on the dispatcher that owns the icon.
        dispatcher.BeginInvoke(new Action(delegate
        {
            try
            {
                tray.Notify(title, text);
            }
            catch (Exception exception) when (exception is ArgumentException or ObjectDisposedException or InvalidOperationException)
            {
                // A notice that cannot be shown is dropped.
            }
        }));
    }
}
