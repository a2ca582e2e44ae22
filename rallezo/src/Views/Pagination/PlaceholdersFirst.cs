/*
 * While a page view is attached, a frame-deferring callback is installed on its model's
 * thumbnails, and it is removed when the view leaves the visual tree. Follow wires three view
 * events to two local functions that share the captured given and ours. Attaching or a new
 * DataContext re-engages, and detaching releases. The installed callback runs the build it is
 * handed once, on whichever comes first: the next animation frame or a background timer.
 */
using System;
using System.Reactive.Disposables;
using Avalonia.Controls;
using Avalonia.Threading;
using rallezo.ViewModels.Pagination;

namespace rallezo.Views.Pagination;

/// <summary>
/// Makes every page view build its placeholder before anything is shown.
/// See <see cref="PageThumbnails.AfterNextFrame"/> for what this gets out
/// of. Active for as long as the view is on screen, and handed back the
/// moment it isn't.
/// </summary>
internal static class PlaceholdersFirst
{
	// Only as a guarantee that it's always built: an unbounded wait would
	// leave a caller that's blocked on it waiting on the next frame.
	private static readonly TimeSpan FrameAtMost = TimeSpan.FromMilliseconds(100);

    public static void Follow(Control view)
    {
        PageThumbnails? given = null;
        Action<Action>? ours = null;

        void Engage()
        {
            // Releasing first drops the hook on any previous model, so a DataContext change never
            // leaves two models holding this view's callback.
            Release();
            // A view with no model yet will have one when its DataContext
            // changes, which is what starts this over.
            if (view.DataContext is not IPagesViewModel viewModel ||
                TopLevel.GetTopLevel(view) is not { } top)
                return;
            given = viewModel.Thumbnails;
            ours = build =>
            {
                // The thumbnails are built after the first frame they
                // reserve space in, and the first frame follows a pass of
                // the layout, which follows this measuring. A frame
                // request made here is therefore answered first. The
                // timer is there for when nothing follows: if the view
                // never renders, a caller blocked on it would otherwise
                // wait for the next frame, which may not come.
                bool done = false;
                void Once()
                {
                    // The flag lets the frame and the timer race without harm: whichever fires
                    // second finds done set and returns, so build runs exactly once.
                    if (done) return;
                    done = true;
                    build();
                }

                top.RequestAnimationFrame(_ => Once());
                DispatcherTimer.RunOnce(Once, FrameAtMost, DispatcherPriority.Background);
            };
            given.AfterNextFrame = ours;
        }

        void Release()
        {
            // The hook is cleared only if it is still ours. A value that has since replaced
            // AfterNextFrame is left alone.
            if (given is not null && ReferenceEquals(given.AfterNextFrame, ours))
                given.AfterNextFrame = null;
            given = null;
            ours = null;
        }

        view.AttachedToVisualTree += (_, _) => Engage();
        view.DetachedFromVisualTree += (_, _) => Release();
        view.DataContextChanged += (_, _) => Engage();
    }
}
