/*
 * Adds keyboard navigation to a wrapping grid of page thumbnails, where each page after the first
 * carries a toggle, a point, that marks it as the start of a new file. Points are addressed by
 * their item index, 1 to Count-1, and index 0 is never treated as one. A bubbling key handler on
 * the items control maps each key to a target index and focuses it through FocusPoint, which also
 * records it in _lastPoint. When focus lands on the scroll viewer itself, it is sent on to that
 * remembered point. A tunnelling shift+tab handler briefly makes the viewer unfocusable so
 * backward tabbing can leave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using rallezo.ViewModels.Splitting;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Splitting;

public partial class PagesView : ReactiveUserControl<SplittingViewModel>
{
    public PagesView()
    {
        InitializeComponent();

        // Bubbling, so key presses raised on the toggles inside each item container reach this
        // handler.
        PagesItemControl.AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Bubble);

        // The tab focus inside Pages lands on the ScrollViewer itself.
        // Redirect it to the point of last activity, or to the first point.
        PagesScrollViewer.GotFocus += OnGotFocus;
        PagesScrollViewer.AddHandler(KeyDownEvent, OnTab, RoutingStrategies.Tunnel);

        // Focus the first point when the pages are replaced while focus is inside.
        PagesItemControl.PropertyChanged += (_, e) =>
        {
            if (e.Property == ItemsControl.ItemsSourceProperty && PagesItemControl.IsKeyboardFocusWithin)
            {
                // Posted at Background priority so it runs after the new items may have
                // containers; until then ContainerFromIndex is null and FocusPoint does nothing.
                Dispatcher.UIThread.Post(() => FocusPoint(1), DispatcherPriority.Background);
            }
        };
    }

    /// <summary>
    /// Index of the point that last had keyboard focus. Remembered so
    /// focus flowing back into Pages resumes there.
    /// </summary>
    private int _lastPoint = 1;

    private void OnGotFocus(object? sender, FocusChangedEventArgs e)
    {
        if (e.Source is ToggleButton { } point && PointIndex(point) is { } index)
        {
            _lastPoint = index;
        }
        else if (ReferenceEquals(e.Source, PagesScrollViewer))
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (Pages.Count > 1)
                {
                    // Clamped because the list may have shrunk since: with _lastPoint 7 and 5
                    // pages, focus goes to point 4.
                    FocusPoint(Math.Clamp(_lastPoint, 1, Pages.Count - 1));
                }
            });
        }
    }

    private void OnTab(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Tab && e.KeyModifiers == KeyModifiers.Shift)
        {
            // Without other tab stops, shift+tab would land here again.
            PagesScrollViewer.IsTabStop = false;
            // Restored at Background priority, after this key press has moved focus, so forward
            // tab can still enter the viewer.
            Dispatcher.UIThread.Post(() => PagesScrollViewer.IsTabStop = true, DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Empty when ItemsSource is not a list of page thumbnails, so every caller then sees no
    /// points.
    /// </summary>
    private IList<SplittablePageThumbnailViewModel> Pages =>
        PagesItemControl.ItemsSource as IList<SplittablePageThumbnailViewModel> ?? [];

    /// <summary>
    /// Keyboard navigation between split points: arrows, page up/down, home and end
    /// move focus, N and P jump to the next or previous split, S toggles the point
    /// it was pressed on. Focus never leaves the split points by itself.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        var pages = Pages;
        // Fewer than two pages means there are no points, and any modifier leaves the key, such as
        // shift+tab, to other handlers.
        if (pages.Count < 2 || e.KeyModifiers != KeyModifiers.None)
        {
            return;
        }

        // The key must come from a point or from inside one; its item index becomes current.
        if ((e.Source as Visual)?.FindAncestorOfType<ToggleButton>(includeSelf: true) is not { } point || PointIndex(point) is not { } current)
        {
            return;
        }

        // Left on point 1 gives 0, which the clamp below turns back into 1, so focus never leaves
        // the points. Row moves, N and P give null when nothing lies that way, and the key stays
        // unhandled.
        var target = e.Key switch
        {
            Key.Left => (int?)(current - 1),
            Key.Right => current + 1,
            Key.Up => InRow(current, direction: -1, rows: 1),
            Key.Down => InRow(current, direction: 1, rows: 1),
            Key.PageUp => InRow(current, direction: -1, RowsInView(current)),
            Key.PageDown => InRow(current, direction: 1, RowsInView(current)),
            Key.Home => 1,
            Key.End => pages.Count - 1,
            Key.N => NextSplit(pages, from: current, step: 1),
            Key.P => NextSplit(pages, from: current, step: -1),
            _ => null,
        };

        // S maps to null in the switch and is handled here instead. It flips the split of the
        // focused point, and the toggle's IsChecked binding shows the change.
        if (e.Key == Key.S)
        {
            pages[current].IsFirstPageOfFile = !pages[current].IsFirstPageOfFile;
            e.Handled = true;
        }
        else if (target is { } index)
        {
            FocusPoint(Math.Clamp(index, 1, pages.Count - 1));
            e.Handled = true;
        }
    }

    /// <summary>
    /// Index of the point (= the page it starts at) the container belongs to,
    /// or null when <paramref name="point"/> is not a point.
    /// </summary>
    private int? PointIndex(ToggleButton point)
    {
        // Walks up from the toggle to the first ancestor that is an item container.
        // IndexFromContainer gives -1 for other controls, and -1 is also the result when nothing
        // matches.
        var index = point
            .GetSelfAndVisualAncestors()
            .OfType<Control>()
            .Select(c => PagesItemControl.IndexFromContainer(c))
            .FirstOrDefault(i => i >= 0, -1);

        // Index 0 is the first page, which is never a point.
        return index >= 1 ? index : null;
    }

    private void FocusPoint(int index)
    {
        // An item without a realized container is skipped, and both focus and _lastPoint stay
        // unchanged.
        if (PagesItemControl.ContainerFromIndex(index) is { } container)
        {
            _lastPoint = index;
            container.FindDescendantOfType<ToggleButton>()?.Focus(NavigationMethod.Directional);
            container.BringIntoView();
        }
    }

    /// <summary>
    /// The point of the next split from <paramref name="from"/> in steps of
    /// <paramref name="step"/>, or null.
    /// </summary>
    private static int? NextSplit(IList<SplittablePageThumbnailViewModel> pages, int from, int step)
    {
        // Stops before index 0 and after the last page. From 3 going forward, with splits at 2 and
        // 6, it returns 6.
        for (var index = from + step; index >= 1 && index < pages.Count; index += step)
        {
            if (pages[index].IsFirstPageOfFile)
            {
                return index;
            }
        }

        return null;
    }

    /// <summary>
    /// The point in <paramref name="rows"/> rows above (direction -1) or below
    /// (direction +1), in the same column, or null.
    /// </summary>
    private int? InRow(int from, int direction, int rows)
    {
        // Layout bounds of every item, null where no container exists; the rows of the wrap panel
        // are recognised by equal Y.
        var bounds = Enumerable.Range(0, Pages.Count)
            .Select(i => PagesItemControl.ContainerFromIndex(i)?.Bounds)
            .ToArray();

        if (bounds[from] is not { } start)
        {
            return null;
        }

        // The tops of all rows above (or below) the start row, nearest first.
        var rowTops = bounds
            .Where(b => b is not null)
            .Select(b => b!.Value.Y)
            .Distinct()
            .Where(y => direction > 0 ? y > start.Y + 0.5 : y < start.Y - 0.5)
            .OrderBy(y => direction > 0 ? y : -y)
            .ToArray();

        // The start is already in the first or the last row.
        if (rowTops.Length == 0)
        {
            return null;
        }

        // Asking for more rows than exist picks the farthest one: page down by 3 with 2 rows below
        // lands in the last row.
        var rowTop = rowTops[Math.Min(rows, rowTops.Length) - 1];

        // The point in that row which is closest to the start column.
        return Enumerable.Range(1, bounds.Length - 1)
            .Where(i => bounds[i] is { } b && Math.Abs(b.Y - rowTop) < 0.5)
            .OrderBy(i => Math.Abs(bounds[i]!.Value.X - start.X))
            .Cast<int?>()
            .FirstOrDefault();
    }

    /// <summary>
    /// How many rows of points are visible in the scroll viewer at once.
    /// </summary>
    private int RowsInView(int index)
    {
        // The current item's height serves as the row height. It is 0 when the item has no
        // container, which yields 1 row.
        var pageHeight = PagesItemControl.ContainerFromIndex(index)?.Bounds.Height ?? 0;
        var viewportHeight = this.FindDescendantOfType<ScrollViewer>()?.Viewport.Height ?? 0;

        // A viewport 900 high with items 260 high truncates to 3 rows; a viewport lower than one
        // item still gives 1.
        return pageHeight > 0
            ? Math.Max(1, (int)(viewportHeight / pageHeight))
            : 1;
    }
}
