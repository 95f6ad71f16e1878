/*
 * Records describing one WebView2 process: its id, whether it renders, and its frames' sources.
 */
namespace Evnevan.Desktop.Shell;

using System.Collections.Generic;
using Microsoft.Web.WebView2.Core;

internal sealed record WebViewFrame(bool MainFrame, string Source);

internal sealed record WebViewProcess(
	int ProcessId, bool Renderer, IReadOnlyList<WebViewFrame> Frames);
