using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Evnevan.Desktop.Shell;

// The modal box shown once the page has stopped.
internal sealed class PageStoppedBox : Window, IPageStoppedBox
{
    internal PageStoppedBox()
    {
        Title = "Evnevan Player";
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = true;
        Background = SystemColors.WindowBrush;

        var icon = new Image
        {
            Source = Imaging.CreateBitmapSourceFromHIcon(
                System.Drawing.SystemIcons.Warning.Handle,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions()),
            Width = 32,
            Height = 32,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 12, 0),
        };

        // The box sizes to its content, so MaxWidth with wrapping keeps a long message from
        // widening it past 360.
        Message = new TextBlock
        {
            Text = WindowLifecycle.PageStoppedMessage,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 360,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var content = new DockPanel { Margin = new Thickness(24, 24, 24, 20) };
        DockPanel.SetDock(icon, Dock.Left);
        content.Children.Add(icon);
        content.Children.Add(Message);

        // With both IsDefault and IsCancel set, Enter and Escape each press OK, which closes the
        // box.
        var ok = new Button
        {
            Content = "OK",
            IsDefault = true,
            IsCancel = true,
            MinWidth = 88,
            Padding = new Thickness(12, 3, 12, 3),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Ok = ok;
        ok.Click += (_, _) => Close();

        var buttons = new Border
        {
            Background = SystemColors.ControlBrush,
            Padding = new Thickness(12),
            Child = ok,
        };
        DockPanel.SetDock(buttons, Dock.Bottom);

        var root = new DockPanel();
        // The button bar is added first because the last child fills whatever the docked bar
        // leaves.
        root.Children.Add(buttons);
        root.Children.Add(content);
        Content = root;
    }

    internal TextBlock Message { get; }

    internal Button Ok { get; }

    public void BringForward()
    {
        // A box that has been built but is not yet visible gets shown here.
        if (!IsVisible)
        {
            Show();
        }

        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        // A brief Topmost brings the box in front without pinning it there.
        Topmost = true;
        Topmost = false;
        Activate();
    }

    /// <summary>
    /// The explicit members route the interface onto Window's own Close and Closed.
    /// </summary>
    void IPageStoppedBox.Close() => Close();

    event EventHandler IPageStoppedBox.Closed
    {
        add => Closed += value;
        remove => Closed -= value;
    }
}
