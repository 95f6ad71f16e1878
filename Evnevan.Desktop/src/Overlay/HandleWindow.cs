/*
 * Shows a small round unlock button in its own window, inset from the overlay's top-right corner,
 * and reports presses through the Clicked event. The constructor builds a borderless, transparent,
 * topmost window owned by the overlay and fills it with a padlock button. Once the native handle
 * exists, extended styles are added. The owner calls Follow with the overlay's pixel bounds and a
 * scale, and the window is moved through OverlayPlacement.PlaceExactly.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Shapes;

namespace Evnevan.Desktop.Overlay;

/// <summary>
/// A tiny non-activating window marked as a tool window that holds the overlay's unlock button. Alt-tab and the taskbar never see it.
/// </summary>
internal sealed class HandleWindow : Window
{
	/// <summary>
	/// Size and Inset are in device-independent units, and Follow converts them to pixels.
	/// </summary>
	internal const double Size = 28;
	internal const double Inset = 8;
	private const int GWL_EXSTYLE = -20;
	private const long WS_EX_TOOLWINDOW = 0x00000080;
	private const long WS_EX_NOACTIVATE = 0x08000000;

	internal HandleWindow(Window overlay)
	{
		// A WPF owned window always stays above its owner in z-order.
		Owner = overlay;
		Title = "Evnevan overlay handle";
		WindowStyle = WindowStyle.None;
		AllowsTransparency = true;
		Background = Brushes.Transparent;
		ResizeMode = ResizeMode.NoResize;
		ShowInTaskbar = false;
		ShowActivated = false;
		Topmost = true;
		Width = Height = Size;
		WindowStartupLocation = WindowStartupLocation.Manual;

		// Padlock outline: shackle opening to the upper right, body below it.
		Path glyph = new()
		{
			Data = Geometry.Parse("M5,11 H19 A2,2 0 0 1 21,13 V20 A2,2 0 0 1 19,22 H5 A2,2 0 0 1 3,20 V13 A2,2 0 0 1 5,11 Z M7,11 V7 A5,5 0 0 1 16.9,6"),
			Stroke = Colors.Glyph,
			StrokeThickness = 2,
			StrokeLineJoin = PenLineJoin.Round,
			StrokeStartLineCap = PenLineCap.Round,
			StrokeEndLineCap = PenLineCap.Round,
		};

		Button button = new()
		{
			Template = Round,
			Background = Colors.Ground,
			BorderBrush = Colors.Edge,
			BorderThickness = new Thickness(1),
			Focusable = false,
			Cursor = Cursors.Hand,
			ToolTip = "Unlock overlay",
			Content = new Viewbox { Width = 14, Height = 14, Child = new Canvas { Width = 24, Height = 24, Children = { glyph } } },
		};
		AutomationProperties.SetName(button, "Unlock overlay");

		button.MouseEnter += (_, _) => button.BorderBrush = Colors.Hover;
		button.MouseLeave += (_, _) => button.BorderBrush = Colors.Edge;

		// A click with no subscriber is simply ignored.
		button.Click += (_, _) => Clicked?.Invoke();
		Content = button;

		// Extended styles can only be set once a native handle exists, and that happens at
		// SourceInitialized.
		SourceInitialized += (_, _) =>
		{
			IntPtr window = new WindowInteropHelper(this).Handle;
			// The new bits are ORed into the current extended style so that existing style bits
			// are kept.
			SetWindowLongPtr(window, GWL_EXSTYLE, (IntPtr)(GetWindowLongPtr(window, GWL_EXSTYLE) | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE));
		};
	}

	internal event Action? Clicked;

	internal void Follow(Bounds overlay, double scale)
	{
		// Example: with scale 1.5, size is 42 and inset is 12. An overlay at (100, 50, 800, 600)
		// then puts the handle at x = 100 + 800 - 12 - 42 = 846 and y = 50 + 12 = 62.
		int size = (int)Math.Round(Size * scale);
		int inset = (int)Math.Round(Inset * scale);
		// EnsureHandle creates the native window if needed, so placement also works before the
		// window is shown.
		IntPtr hwnd = new WindowInteropHelper(this).EnsureHandle();

		OverlayPlacement.PlaceExactly(
			() =>
			{
				System.Windows.Int32Rect rect = WindowInterop.GetBounds(hwnd);
				return new Bounds(rect.X, rect.Y, rect.Width, rect.Height);
			},
			to => WindowInterop.SetBounds(hwnd, new System.Windows.Int32Rect(to.X, to.Y, to.Width, to.Height)),
			new Bounds(overlay.X + overlay.Width - inset - size, overlay.Y + inset, size, size));
	}

	/// <summary>
	/// The corner radius of 14 is half of Size, so the border draws as a circle.
	/// </summary>
	private static readonly ControlTemplate Round = (ControlTemplate)XamlReader.Parse(
		"""
		<ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" TargetType="Button">
			<Border CornerRadius="14" Background="{TemplateBinding Background}" BorderBrush="{TemplateBinding BorderBrush}"
				BorderThickness="{TemplateBinding BorderThickness}">
				<ContentPresenter HorizontalAlignment="Center" VerticalAlignment="Center" />
			</Border>
		</ControlTemplate>
		""");

	[DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
	private static extern IntPtr GetWindowLongPtr(IntPtr window, int index);

	[DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
	private static extern IntPtr SetWindowLongPtr(IntPtr window, int index, IntPtr value);

	private static class Colors
	{
		/// <summary>
		/// Frozen brushes are immutable, so each static brush can be shared by every handle window.
		/// </summary>
		private static SolidColorBrush Frozen(Color color) { SolidColorBrush brush = new(color); brush.Freeze(); return brush; }

		internal static readonly Brush Ground = Frozen(Color.FromRgb(0x15, 0x12, 0x1E));
		internal static readonly Brush Edge = Frozen(Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF));
		internal static readonly Brush Hover = Frozen(Color.FromRgb(0xA7, 0x8B, 0xFA));
		internal static readonly Brush Glyph = Frozen(Color.FromRgb(0xF3, 0xF0, 0xFA));
	}
}
