using System;

namespace Evnevan.Desktop.Shell;

/// <summary>
/// Text is read through a function, so the label can change between reads; null hides the item.
/// </summary>
internal sealed record TrayItem(Func<string?> Text, Action Run);
