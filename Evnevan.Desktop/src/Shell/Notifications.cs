using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Evnevan.Desktop.Rpc;

namespace Evnevan.Desktop.Shell;

/// <summary>
/// Where clicking a notification leads.
///
/// <para>
/// A fixed set of destinations rather than a free-form address, so a
/// notification can only ever open one of the app's own pages.
/// </para>
/// </summary>
public sealed class NotificationPage
{
    private NotificationPage(string description, object data)
    {
        Description = description;
        Data = data;
    }

    public string Description { get; }

    public object Data { get; }

    public static readonly NotificationPage Library = new("library", new { page = "library" });

    /// <summary>
    /// The id goes into both the description and the posted data, so two profiles never read alike.
    /// </summary>
    public static NotificationPage Profile(string userId) => new("profile " + userId, new { page = "profile", userId });

    public static NotificationPage Game(string universeId) => new("game " + universeId, new { page = "game", universeId });

    public override string ToString() => Description;
}

/// <summary>
/// One notification, fixed when it is built: what it says and where
/// clicking it takes the user.
/// </summary>
public sealed record Notification(string Title, string Text, NotificationPage Opens);

public sealed class Notifier
{
    /// <summary>
    /// A second of back-to-back notifications should not be a second of
    /// covered screen, so everything past the first waits its turn and a
    /// notification past <see cref="MaxWaiting"/> is simply dropped.
    /// </summary>
    public const int MaxWaiting = 3;

    /// <summary>
    /// At least eight seconds separate the start of one notification from the start of the next.
    /// </summary>
    public static readonly TimeSpan Gap = TimeSpan.FromSeconds(8);

    public const int MaxTitle = 63;
    public const int MaxText = 255;

    /// <summary>
    /// The event the main window receives when a notification is clicked.
    /// </summary>
    public const string OpenEvent = "notification_open";

    private readonly IMainWindowHost window;
    private readonly EventHub events;
    private readonly Func<long> clock;
    private readonly Action<TimeSpan, Action> later;

    private readonly object gate = new();
    private readonly Queue<Notification> waiting = new();

    private INotificationSurface? surface;
    private Notification? shown;
    private long shownAt;
    private bool timed;

    public Notifier(IMainWindowHost window, EventHub events, Func<long>? clock = null, Action<TimeSpan, Action>? later = null)
    {
        this.window = window ?? throw new ArgumentNullException(nameof(window));
        this.events = events ?? throw new ArgumentNullException(nameof(events));
        // TickCount64 is in milliseconds and does not jump with the wall clock, matching
        // Gap.TotalMilliseconds below.
        this.clock = clock ?? (() => Environment.TickCount64);
        this.later = later ?? ((delay, run) => Task
            .Delay(delay)
            .ContinueWith(_ => run(), System.Threading.CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default));
    }

    /// <summary>The notification last shown.</summary>
    public Notification? Last
    {
        get
        {
            lock (gate)
            {
                return shown;
            }
        }
    }

    public void Attach(INotificationSurface target)
    {
        ArgumentNullException.ThrowIfNull(target);
        lock (gate)
        {
            surface = target;
        }
        Pump();
    }

    /// <summary>
    /// Queues a notification, dropping it when its text is blank, when no
    /// surface is attached or when the queue is full.
    ///
    /// Enqueue and dequeue share one lock throughout: a dequeue that decided
    /// from a stale read of the count could miss an enqueue that landed
    /// between the two and strand it indefinitely, with nothing left to wake
    /// the pump.
    /// </summary>
    public void Show(Notification notification)
    {
        ArgumentNullException.ThrowIfNull(notification);
        // Only blank text drops a notification; a blank title is still shown.
        if (string.IsNullOrWhiteSpace(notification.Text))
        {
            return;
        }

        lock (gate)
        {
            // With no surface a notification is discarded, not held for a later Attach; MaxWaiting
            // counts the queued ones, not the one on screen.
            if (surface is null || waiting.Count >= MaxWaiting)
            {
                return;
            }
            waiting.Enqueue(notification);
        }

        Pump();
    }

    public void Clicked()
    {
        Notification? current;
        lock (gate)
        {
            // shown is kept after its gap elapses, so a click opens whatever was last displayed.
            current = shown;
        }

        if (current is null)
        {
            return;
        }

        window.BringToFront();
        events.PostWhenReady("main", OpenEvent, current.Opens.Data);
    }

    private void Pump()
    {
        Notification? next = null;
        INotificationSurface? target;
        TimeSpan? hold = null;

        lock (gate)
        {
            target = surface;
            // A pending timer will pump again itself, so a second one is never scheduled.
            if (target is null || waiting.Count == 0 || timed)
            {
                return;
            }

            var now = clock();
            // Shown at 10,000 ms with now at 13,000 ms leaves 10,000 + 8,000 − 13,000 = 5,000 ms
            // to wait.
            var remaining = shown is null ? 0 : shownAt + (long)Gap.TotalMilliseconds - now;
            if (remaining > 0)
            {
                hold = TimeSpan.FromMilliseconds(remaining);
            }
            else
            {
                next = waiting.Dequeue();
                shown = next;
                shownAt = now;
                // A timer is set only when more are waiting; otherwise the next Show works out the
                // remaining gap itself.
                if (waiting.Count > 0)
                {
                    hold = Gap;
                }
            }

            // Set under the same lock as the decision, so two concurrent pumps cannot both
            // schedule.
            timed = hold.HasValue;
        }

        if (next is not null)
        {
            try
            {
                // Called outside the lock so a slow surface does not block Show or Clicked.
                target.Show(Clip(next.Title, MaxTitle), Clip(next.Text, MaxText));
            }
            catch (Exception)
            {
                // The queue has to keep draining: giving up on a surface fault
                // would leave everything behind it waiting forever.
            }
        }

        if (hold is { } gap)
        {
            later(gap, () =>
            {
                lock (gate)
                {
                    timed = false;
                }
                Pump();
            });
        }
    }

    /// <summary>
    /// Truncated on text-element boundaries, so a combining sequence or emoji
    /// is never split into garbage at the end of the line.
    /// </summary>
    internal static string Clip(string text, int max)
    {
        if (text.Length <= max)
        {
            return text;
        }

        var end = 0;
        var enumerator = System.Globalization.StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext())
        {
            // With max 5, "abcde" plus a combining accent, then "f", has e ending at index 6, so
            // the clip stops after "abcd".
            var elementEnd = enumerator.ElementIndex + enumerator.GetTextElement().Length;
            if (elementEnd > max)
            {
                break;
            }
            end = elementEnd;
        }

        // Trimming can shorten the result further, and text whose first element is longer than max
        // comes back empty.
        return text[..end].TrimEnd();
    }
}
