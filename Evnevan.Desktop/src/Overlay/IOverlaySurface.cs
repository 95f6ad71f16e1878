namespace Evnevan.Desktop.Overlay;

/// <summary>The overlay's window as the controller drives it; every call runs on the window's thread.</summary>
internal interface IOverlaySurface : IDisposable
{
    bool ClickThroughSupported { get; }

    Bounds Bounds { get; }

    /// <summary>The user finished moving or resizing the window.</summary>
    event Action<Bounds> Moved;

    /// <summary>The unlock handle was clicked while the overlay let clicks through.</summary>
    event Action HandleClicked;

    event Action CloseRequested;

    /// <summary>The page is gone for good and the surface cannot be used again.</summary>
    event Action Lost;

    event Action DisplaysChanged;

    /// <summary>Builds the window and loads the page; true when its background blends.</summary>
    Task<bool> OpenAsync(Bounds at);

    void Show(Bounds at);

    void Hide();

    void MoveTo(Bounds to);

    void SetClickThrough(bool on);

    void BeginDrag();
}
