using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Evnevan.Desktop.Rpc;

/// <summary>
/// Sends JSON messages of the form {name, data} to attached pages. Post and PostWhenReady change
/// pages and held only through toUiThread.
/// </summary>
public sealed class EventHub
{
    internal sealed class Page : IDisposable
    {
        public string Source { get; }
        public bool Ready { get; private set; }

        // Takes the page's handlers off the web view again.
        internal Action? Detach { get; set; }

        private EventHub hub;
        private Action<string> send;
        private bool removed;

        public Page(EventHub hub, string source, Action<string> send)
        {
            this.hub = hub;
            this.send = send;
            Source = source;
        }

        /// <summary>Called when a page asks for <c>desktop.ready</c>.</summary>
        public void Requested(string origin)
        {
            // A page becomes ready once per load, and only for an origin that matches its source.
            if (removed || Ready || !HostPolicy.IsTrustedOrigin(origin, Source))
            {
                return;
            }

            Ready = true;
            // Ready is set first so Send lets the held messages through.
            hub.Opened(this);
        }

        /// <summary>A navigation puts the page back where it was told about nothing, so it must ask again.</summary>
        public void Loading() => Ready = false;

        /// <summary>
        /// A failed process that ends the document means the page has to report itself
        /// ready again.
        /// </summary>
        public void ProcessFailed(CoreWebView2ProcessFailedKind kind)
        {
            if (EndsDocument(kind))
            {
                Loading();
            }
        }

        internal static bool EndsDocument(CoreWebView2ProcessFailedKind kind) =>
            kind is CoreWebView2ProcessFailedKind.BrowserProcessExited
                or CoreWebView2ProcessFailedKind.RenderProcessExited;

        public void Send(string json)
        {
            // Messages posted before the page is ready are dropped here; only PostWhenReady holds
            // them.
            if (!Ready || removed)
            {
                return;
            }

            try
            {
                send(json);
            }
            catch (Exception exception) when (exception is InvalidOperationException or COMException)
            {
                // The web view is gone; nothing to send to.
            }
        }

        public void Dispose()
        {
            if (removed)
            {
                return;
            }

            removed = true;
            Ready = false;
            hub.pages.Remove(this);
            RemoveHandlers(Detach);
        }
    }

    /// <summary>
    /// How long a notification waits for its page to become ready.
    ///
    /// One older than this is dropped when the page becomes ready.
    /// </summary>
    internal static readonly TimeSpan HoldFor = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Web defaults give camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly Action<Action> toUiThread;
    private readonly Func<long> clock;
    private readonly List<Page> pages = [];
    private readonly List<(string Source, string Name, string Json, long At)> held = [];

    public EventHub(System.Windows.Threading.Dispatcher dispatcher)
        : this(work => dispatcher.BeginInvoke(work))
    {
    }

    internal EventHub(Action<Action> toUiThread, Func<long>? clock = null)
    {
        this.toUiThread = toUiThread;
        // TickCount64 counts milliseconds, the unit HoldFor is compared in.
        this.clock = clock ?? (() => Environment.TickCount64);
    }

    /// <summary>Attaches a web view's page and follows its navigations and process failures.</summary>
    internal Page Register(CoreWebView2 view, string source)
    {
        var page = Attach(source, view.PostWebMessageAsJson);

        void Loading(object? _, CoreWebView2ContentLoadingEventArgs args) => page.Loading();
        void Failed(object? _, CoreWebView2ProcessFailedEventArgs args) => page.ProcessFailed(args.ProcessFailedKind);

        view.ContentLoading += Loading;
        view.ProcessFailed += Failed;
        // Runs through RemoveHandlers, so Dispose does not throw when the view is already gone.
        page.Detach = () => RemoveHandlers(() => view.ContentLoading -= Loading, () => view.ProcessFailed -= Failed);
        return page;
    }

    /// <summary>
    /// Runs each removal, ignoring a web view that is already gone.
    /// </summary>
    internal static void RemoveHandlers(params Action?[] removals)
    {
        foreach (var step in removals)
        {
            try
            {
                step?.Invoke();
            }
            catch (Exception exception) when (exception is InvalidOperationException or COMException)
            {
                // Already gone: what this call was for has happened or does not apply.
            }
        }
    }

    /// <summary>For pages the host drives itself, e.g. an overlay that waits for a process.</summary>
    internal Page Attach(string source, Action<string> send)
    {
        if (source is not ("main" or "overlay"))
        {
            throw new ArgumentException("Unknown page source.", nameof(source));
        }

        var page = new Page(this, source, send);
        pages.Add(page);
        return page;
    }

    /// <summary>Sends a page that just became ready what was held for it, unless it is too old.</summary>
    private void Opened(Page page)
    {
        var now = clock();
        // A copy, because held is changed inside the loop.
        foreach (var message in held.Where(message => message.Source == page.Source).ToArray())
        {
            held.Remove(message);
            // A message held at 0 is sent when the page opens at 30,000 and dropped at 30,001.
            // Either way it leaves held.
            if (now - message.At <= HoldFor.TotalMilliseconds)
            {
                page.Send(message.Json);
            }
        }
    }

    public void Post(string name, object? data)
    {
        var json = Serialize(name, data);
        toUiThread(() =>
        {
            foreach (var page in pages.ToArray())
            {
                page.Send(json);
            }
        });
    }

    /// <summary>
    /// To the ready pages of <paramref name="source"/>; when there are none, the latest
    /// message of this name is held until one reports itself ready.
    /// </summary>
    public void PostWhenReady(string source, string name, object? data)
    {
        var json = Serialize(name, data);
        // The age is counted from the post, not from when the UI thread runs it.
        var at = clock();
        toUiThread(() =>
        {
            var open = pages.Where(page => page.Source == source && page.Ready).ToArray();
            foreach (var page in open)
            {
                page.Send(json);
            }

            if (open.Length > 0)
            {
                return;
            }

            // Only the latest message per source and name is held.
            held.RemoveAll(message => message.Source == source && message.Name == name);
            held.Add((source, name, json, at));
        });
    }

    private static string Serialize(string name, object? data) =>
        JsonSerializer.Serialize(new { name, data }, Json);
}
