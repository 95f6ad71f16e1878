namespace Evnevan.Desktop.Overlay;

/// <summary>A rectangle on screen in device pixels; <c>default</c> stands for none.</summary>
internal readonly record struct Bounds(int X, int Y, int Width, int Height)
{
    internal int Right => X + Width;

    internal int Bottom => Y + Height;
}

/// <summary>One screen: its whole area, the part left by the taskbar, and its scale.</summary>
internal sealed record Display(Bounds Bounds, Bounds WorkArea, double Scale);

/// <summary>The edge of the game the overlay docks against.</summary>
public enum DockSide { Left, Right }

/// <summary>How the overlay window hosts its page: composed with transparency, or windowed and opaque.</summary>
internal enum OverlayHosting { Composition, Windowed }
