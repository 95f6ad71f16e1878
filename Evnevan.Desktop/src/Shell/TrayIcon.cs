/*
 * Puts the app in the notification area with an icon whose left click and dark context menu send
 * TrayCommand values to the run callback. The menu is built from MenuItems with a separator before
 * Quit, and AddItems inserts page-supplied TrayItems above that separator. On each opening,
 * MenuOpening hides Launch while robloxRunning reports true and rereads every added item's text.
 * Balloon clicks raise NotificationClicked, and Dispose releases the icon, the menu and the image
 * passed in.
 */
namespace Evnevan.Desktop.Shell;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

internal sealed class TrayIcon : IDisposable
{
	private readonly NotifyIcon icon;
	private readonly ContextMenuStrip menu;
	private readonly ToolStripMenuItem launch;
	private readonly ToolStripSeparator quitSeparator = new();
	/// <summary>
	/// Pairs each page item with its entry so MenuOpening can refresh the text without searching
	/// the menu.
	/// </summary>
	private readonly List<(TrayItem Item, ToolStripMenuItem Entry)> added = [];
	private readonly Icon image;
	private readonly Action<TrayCommand> run;
	private readonly Func<bool> robloxRunning;

	// The context menu renders off the system theme, so its colours are
	// pinned to the shell's own dark palette
	private static class MenuColors
	{
		internal static readonly Color Ground = Color.FromArgb(21, 18, 30);
		internal static readonly Color Hover = Color.FromArgb(41, 38, 50);
		internal static readonly Color Edge = Color.FromArgb(40, 37, 48);
		internal static readonly Color Separator = Color.FromArgb(37, 35, 46);
		internal static readonly Color Text = Color.FromArgb(243, 240, 250);
	}

	private sealed class DarkMenuColors : ProfessionalColorTable
	{
		public override Color ToolStripDropDownBackground => MenuColors.Ground;
		public override Color ImageMarginGradientBegin => MenuColors.Ground;
		public override Color ImageMarginGradientMiddle => MenuColors.Ground;
		public override Color ImageMarginGradientEnd => MenuColors.Ground;
		public override Color MenuBorder => MenuColors.Edge;
		public override Color MenuItemBorder => MenuColors.Hover;
		public override Color MenuItemSelected => MenuColors.Hover;
		public override Color MenuItemSelectedGradientBegin => MenuColors.Hover;
		public override Color MenuItemSelectedGradientEnd => MenuColors.Hover;
		public override Color MenuItemPressedGradientBegin => MenuColors.Hover;
		public override Color MenuItemPressedGradientEnd => MenuColors.Hover;
		public override Color SeparatorDark => MenuColors.Separator;
		public override Color SeparatorLight => MenuColors.Separator;
	}

	private sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
	{
		/// <summary>
		/// Square corners, so the Edge border colour frames the drop-down cleanly.
		/// </summary>
		public DarkMenuRenderer() : base(new DarkMenuColors()) => this.RoundedEdges = false;

		protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
		{
			e.TextColor = MenuColors.Text;
			base.OnRenderItemText(e);
		}

		protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
		{
			// Unselected or disabled items get no fill, leaving the drop-down background, and the
			// base highlight is never drawn.
			if (!e.Item.Selected || !e.Item.Enabled) return;
			using var brush = new SolidBrush(MenuColors.Hover);
			// Inset two pixels on each side so the hover fill stops short of the menu border.
			e.Graphics.FillRectangle(brush, new Rectangle(2, 0, e.Item.Width - 4, e.Item.Height));
		}
	}

	internal static IReadOnlyList<(string Text, TrayCommand Command)> MenuItems { get; } =
	[
		("Open Evnevan", TrayCommand.Open),
		("Launch Roblox", TrayCommand.Launch),
		("Quit Evnevan", TrayCommand.Quit),
	];

	/// <summary>
	/// The icon takes ownership of image and disposes it in Dispose.
	/// </summary>
	internal TrayIcon(Action<TrayCommand> run, Func<bool> robloxRunning, Icon image)
	{
		this.run = run;
		this.robloxRunning = robloxRunning;
		this.image = image;
		this.menu = new ContextMenuStrip
		{
			Renderer = new DarkMenuRenderer(),
			ShowImageMargin = false,
			ShowCheckMargin = false,
		};
		ToolStripMenuItem? launch = null;
		foreach (var (text, command) in MenuItems)
		{
			// Adding the separator just before Quit gives AddItems a fixed anchor for page items.
			if (command == TrayCommand.Quit) this.menu.Items.Add(this.quitSeparator);
			var entry = new ToolStripMenuItem(text);
			entry.Click += (_, _) => run(command);
			this.menu.Items.Add(entry);
			if (command == TrayCommand.Launch) launch = entry;
		}

		// MenuItems contains a Launch entry, so the loop always assigns it.
		this.launch = launch!;
		this.menu.Opening += (_, _) => this.MenuOpening();
		this.icon = new NotifyIcon { Icon = this.image, Text = "Evnevan", ContextMenuStrip = this.menu };
		this.icon.MouseClick += (_, e) => this.Clicked(e.Button);
		this.icon.BalloonTipClicked += (_, _) => this.ClickNotification();
	}

	internal event Action? NotificationClicked;

	// Shows a balloon only when there is a body to show
	internal void Notify(string title, string text)
	{
		if (string.IsNullOrEmpty(text)) return;
		this.icon.ShowBalloonTip(5000, title, text, ToolTipIcon.None);
	}

	// Raised only on the balloon's own click; dismissal never counts as an
	// opening
	internal void ClickNotification() => this.NotificationClicked?.Invoke();

	// The items the page offers sit above Quit
	internal void AddItems(IReadOnlyList<TrayItem> items)
	{
		// Insertion starts at the separator's index; advancing at keeps the items in the order
		// given, all above Quit. Calling again places the new items after earlier ones, still
		// above the separator.
		var at = this.menu.Items.IndexOf(this.quitSeparator);
		foreach (var item in items)
		{
			var entry = new ToolStripMenuItem();
			entry.Click += (_, _) => item.Run();
			this.menu.Items.Insert(at++, entry);
			this.added.Add((item, entry));
			Refresh(item, entry);
		}
	}

	// Text is read when the menu opens rather than pushed on each change;
	// an item without text is hidden
	private static void Refresh(TrayItem item, ToolStripMenuItem entry)
	{
		var text = item.Text();
		// Available false removes the entry from layout entirely, unlike Visible, and the old text
		// is kept.
		entry.Available = text is not null;
		if (text is not null) entry.Text = text;
	}

	internal ContextMenuStrip Menu => this.menu;
	internal string Tooltip => this.icon.Text;
	internal bool Shown => this.icon.Visible;

	public void Show() => this.icon.Visible = true;

	internal void Clicked(MouseButtons button)
	{
		if (button == MouseButtons.Left) this.run(TrayCommand.Open);
	}

	internal void MenuOpening()
	{
		// Launch is offered only while Roblox is not running, checked fresh each time the menu
		// opens.
		this.launch.Available = !this.robloxRunning();
		foreach (var (item, entry) in this.added) Refresh(item, entry);
	}

	// The executable's own icon, a copy of the stock application icon only
	// where that read fails
	internal static Icon AppIcon()
	{
		try
		{
			// ExtractIcon at the small icon size; a null result or one of the caught exceptions
			// falls through to the stock icon.
			if (Environment.ProcessPath is { } path &&
				Icon.ExtractIcon(path, 0, SystemInformation.SmallIconSize.Width) is { } extracted)
				return extracted;
		}
		catch (Exception e) when (e is System.IO.IOException or ArgumentException or UnauthorizedAccessException)
		{
		}

		// Cloned because Dispose frees this.image, which must not be the shared stock icon.
		return (Icon)SystemIcons.Application.Clone();
	}

	public void Dispose()
	{
		// Hidden first so the icon leaves the notification area before the NotifyIcon is released.
		this.icon.Visible = false;
		this.icon.Dispose();
		this.menu.Dispose();
		this.image.Dispose();
	}
}
