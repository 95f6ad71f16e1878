/*
 * Disposable surface that shows, hides and optionally relabels the watermark; SetLines does
 * nothing unless overridden.
 */
using Evnevan.Desktop.Overlay;

namespace Evnevan.Desktop.Watermark;

internal interface IMarkSurface : IDisposable
{
    void ShowAt(Bounds at, double opacity);
    void HideAway();
    void SetLines(MarkText text) { }
}
