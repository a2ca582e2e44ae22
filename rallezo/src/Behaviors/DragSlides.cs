/*
 * Queues drag-source release callbacks until the drop ghost's slide-back ends. AfterSlide adds a
 * callback to a shared list and, unless WaitTillEnded is set, starts a one-shot dispatcher timer
 * for it. EndNow runs and clears every queued callback. Whichever path removes a callback from the
 * list is the one that runs it, so each registration runs at most once.
 */
using System;
using System.Collections.Generic;
using Avalonia.Threading;

namespace rallezo.Behaviors;

/// <summary>
/// Defers the release of drag sources until the slide-back of the drag & drop ghost is over.
/// Each drag source registers a release callback instead of releasing its slot immediately on drop,
/// which is what keeps the background indicators visible while the ghost slides back.
/// </summary>
public static class DragSlides
{
    private static readonly List<Action> Waiting = new();

    /// <summary>
    /// True: registered releases wait until <see cref="EndNow"/> is called.
    /// False: each release runs after the given slide-back duration.
    /// </summary>
    public static bool WaitTillEnded { get; set; }

    /// <summary>
    /// Registers a release that runs once the slide-back took place, or on <see cref="EndNow"/>,
    /// whichever comes first.
    /// </summary>
    /// <param name="release">the drag source's release callback</param>
    /// <param name="duration">the duration of the slide-back</param>
    public static void AfterSlide(Action release, TimeSpan duration)
    {
        Waiting.Add(release);

        // Callbacks registered while waiting run only on EndNow; setting this back to false later
        // starts no timers for them.
        if (WaitTillEnded)
        {
            return;
        }

        DispatcherTimer.RunOnce(() => {
            // Remove returns false when EndNow has already run this callback, so the timer then
            // does nothing.
            if (Waiting.Remove(release))
            {
                release();
            }
        }, duration);
    }

    /// <summary>
    /// Runs all registered releases now and clears them.
    /// </summary>
    public static void EndNow()
    {
        // The list is copied and cleared before running. A callback that registers a new release
        // therefore adds to the emptied list instead of altering this loop, and pending timers
        // find nothing to remove.
        Action[] releases = Waiting.ToArray();
        Waiting.Clear();

        foreach (Action release in releases)
        {
            release();
        }
    }
}
