using System;
using System.Threading.Tasks;

namespace Evnevan.Desktop.Shell;

// A page goes from showing to stopped at most once. `closed`
// completes when the box closes, and also when the box could not be made,
// so whatever waits on it never blocks forever.
internal sealed class PageStop
{
    private readonly Func<IPageStoppedBox> build;
    private readonly TaskCompletionSource closed =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private IPageStoppedBox? box;

    public PageStop(Func<IPageStoppedBox> build)
    {
        this.build = build;
    }

    internal bool Stopped { get; private set; }

    /// <summary>
    /// Only the first call returns true. Later calls change nothing.
    /// </summary>
    internal bool Stop()
    {
        if (Stopped)
        {
            return false;
        }

        Stopped = true;
        return true;
    }

    internal Task ShowBoxAsync()
    {
        // Once the box has closed or failed to build, no second box is made.
        if (closed.Task.IsCompleted)
        {
            return closed.Task;
        }

        try
        {
            var made = box = build();
            made.Closed += delegate
            {
                // A box that was already dropped or replaced must not clear the current one when
                // it closes late.
                if (box == made)
                {
                    box = null;
                }

                closed.TrySetResult();
            };
            made.BringForward();
        }
        catch (Exception)
        {
            // If BringForward throws after build, the half-made box is closed as well.
            CloseBox();
        }

        return closed.Task;
    }

    internal bool Quit()
    {
        if (!Stopped)
        {
            return false;
        }

        CloseBox();
        return true;
    }

    // Brings the open box forward rather than showing a second one.
    internal bool BringForward()
    {
        if (!Stopped)
        {
            return false;
        }

        try
        {
            box?.BringForward();
        }
        catch (Exception)
        {
            // Already closed.
        }

        return true;
    }

    private void CloseBox()
    {
        // The field is cleared before Close, so the Closed handler finds it gone and leaves it.
        var open = box;
        box = null;
        closed.TrySetResult();
        try
        {
            open?.Close();
        }
        catch (Exception)
        {
            // Already closed.
        }
    }
}
