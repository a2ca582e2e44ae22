/*
 * Turns pointer presses, moves and releases on a ListBox into a drag that reorders its items
 * through the data context's IReorderableItems, and turns Command or Control with Up or Down into
 * one-step moves. A press records the row. Moving past a threshold begins the drag, captures the
 * pointer and starts an auto-scroll timer. Each move or timer tick then recomputes the gap and
 * slides the other rows with render transforms, while the dragged rows follow the pointer. Release
 * either slides everything back, or clears the transforms and hands the new order to the model,
 * then restores selection and focus on a later dispatcher pass. Escape or lost capture cancels the
 * drag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Rendering;
using Avalonia.Threading;
using Avalonia.VisualTree;
using rallezo.Services.Pdf;
using rallezo.ViewModels;

namespace rallezo.Behaviors;

/// <summary>
/// Drag-to-reorder for a ListBox of thumbnails: grab a thumbnail and the others
/// slide aside to show where it would land, like reordering in Preview.
///
/// The ListBox still owns the rows. Every row keeps its place in the layout, so
/// scrolling, focus, keyboard reordering and selection are unchanged. The rows are
/// only shifted with a render transform.
///
/// The dragged rows follow the pointer as a stack drawn above the others.
/// </summary>
public sealed partial class ReorderableListDrag
{
    private readonly ListBox _list;

    public ReorderableListDrag(ListBox list)
    {
        _list = list;
        // Tunnel with handledEventsToo, so the press is seen before the row's own handling can
        // mark it handled.
        list.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed,
            RoutingStrategies.Tunnel, handledEventsToo: true);
        list.AddHandler(InputElement.PointerMovedEvent, OnPointerMoved,
            RoutingStrategies.Bubble, handledEventsToo: true);
        list.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased,
            RoutingStrategies.Bubble, handledEventsToo: true);
        // Capture can be lost to something else mid-drag; the rows are then slid back as if Escape
        // were pressed.
        list.AddHandler(InputElement.PointerCaptureLostEvent, (_, _) =>
        {
            if (_dragging)
                CancelDrag();
        });
        list.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// In panel units, per axis: a move of 5 in both X and Y stays a press, while 7 in either axis
    /// starts a drag.
    /// </summary>
    private const double DragThreshold = 6;
    private static readonly TimeSpan SlideDuration = TimeSpan.FromMilliseconds(160);

    // The dragged rows are drawn as a stack, each one stepped down-right; only the first four show.
    private const double StackStep = 6;
    private const int StackShown = 4;

    // While dragging, the list scrolls when the pointer is this close to an edge of
    // the view, by at most this much per tick.
    private const double AutoScrollEdge = 40.0;
    private const double AutoScrollMaxStep = 16.0;

    /// <summary>Index of the pressed row.</summary>
    private int? _pressedIndex;
    private Point _pressedAt;
    /// <summary>
    /// Pressed on a row that was already selected. Releasing collapses the selection to
    /// that row - unless the press turns into a drag, in which case everything moves.
    /// </summary>
    private bool _selectOnRelease;
    private bool _dragging;
    /// <summary>
    /// Indices of the dragged rows in their pre-drag positions; the first one decides where the gap
    /// opens.
    /// </summary>
    private List<int> _moved = [];
    /// <summary>
    /// Gap position, counted in kept rows above it, so it ranges from 0 up to the number of rows
    /// not being dragged.
    /// </summary>
    private int _gap;
    /// <summary>
    /// Where the pointer sits inside the pressed row, so that row keeps the same spot under the
    /// pointer while it moves.
    /// </summary>
    private Point _grabOffset;
    /// <summary>Pointer in the scroll viewer's viewport, for re-hit-testing while auto-scrolling.</summary>
    private Point _pointerInView;
    private ScrollViewer? _scrollViewer;
    private DispatcherTimer? _autoScroll;

    /// <summary>
    /// Advanced once per drag, so a slide timer left over from a previous drag
    /// cannot release this one's containers.
    /// </summary>
    private int _slides;
    /// <summary>
    /// Controls in the rows, disabled while dragging and enabled again on release or cancel.
    /// </summary>
    private readonly List<IDisposable> _disabledWhileDragging = [];

    /// <summary>
    /// Falls back to the ListBox itself while no items panel has been created, so positions always
    /// have a frame.
    /// </summary>
    private Visual Panel => (Visual?)_list.ItemsPanelRoot ?? _list;

    // ---- Grab ----

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _pressedIndex = null;
        _selectOnRelease = false;
        // Shift and Command or Control clicks return early below and are left to the ListBox's own
        // range and toggle selection.
        var commandKey = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;

        if (!e.GetCurrentPoint(_list).Properties.IsLeftButtonPressed
            || e.KeyModifiers.HasFlag(KeyModifiers.Shift) || e.KeyModifiers.HasFlag(commandKey)
            || e.Source is not Visual source)
            return;

        // A press on a row's input control stays with that control; only presses on the thumbnail
        // itself can start a drag.
        var item = source.FindAncestorOfType<ListBoxItem>(true);
        if (item is null || IsOnAControl(source, item))
            return;

        var index = _list.IndexFromContainer(item);
        if (index < 0)
            return;

        _pressedIndex = index;
        // Kept in panel space, the same frame OnPointerMoved measures in, so the threshold
        // compares like with like.
        _pressedAt = e.GetPosition(Panel);
        // Already selected with others: releasing without a drag collapses the
        // selection to this one - what a ListBox does on a click. Nothing is moved on
        // press; the row only becomes the dragged set if the pointer travels.
        if (item.IsSelected && _list.SelectedItems?.Count > 1)
        {
            _selectOnRelease = true;
            _list.Focus(NavigationMethod.Pointer);
            // Stops the press moving focus into the row and scrolling it into view -
            // the place a drag ends up has to be decided before the view moves.
            e.Handled = true;
        }
    }

    /// <summary>The press landed on an input control rather than the thumbnail.</summary>
    private static bool IsOnAControl(Visual source, ListBoxItem item)
    {
        // Walks up only as far as the row, so controls outside the row never count.
        for (Visual? v = source; v is not null && v != item; v = v.GetVisualParent())
            if (v is Button or TextBox or ComboBox or NumericUpDown or Slider)
                return true;
        return false;
    }

    // ---- Drag ----

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        // Nothing happens between a press that was not recorded and the next press.
        if (_pressedIndex is not { } pressed)
            return;

        _scrollViewer ??= ScrollViewerOf(_list);
        // Kept for AutoScroll, which has no pointer event of its own to read a position from.
        _pointerInView = _scrollViewer is null ? default : e.GetPosition(_scrollViewer);

        // Panel space: the rows are translated in panel space, so this is the only
        // frame the drag offset has to stay valid in while the list scrolls.
        var position = e.GetPosition(Panel);

        if (!_dragging)
        {
            if (Math.Abs(position.X - _pressedAt.X) < DragThreshold
                && Math.Abs(position.Y - _pressedAt.Y) < DragThreshold)
                return;

            // A refused drag forgets the press, so further moves do not retry it until the next
            // press.
            if (!BeginDrag(pressed, e.Pointer))
            {
                _pressedIndex = null;
                return;
            }
        }

        Update(position);
    }

    /// <summary>
    /// The list's scroll viewer: the templated child that scrolls vertically and whose
    /// viewport is shorter than its extent; otherwise an enclosing scroll viewer.
    /// </summary>
    private static ScrollViewer? ScrollViewerOf(ListBox list) =>
        list.GetVisualDescendants().OfType<ScrollViewer>()
                .FirstOrDefault(s => s.TemplatedParent == list
                    && s.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled
                    && s.Extent.Height > s.Viewport.Height + 0.5)
            ?? list.FindAncestorOfType<ScrollViewer>();

    #region Apply changes

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_dragging)
        {
            // A click without a drag on one of several selected rows leaves only that row
            // selected.
            if (_selectOnRelease && _pressedIndex is { } pressed)
                _list.SelectedIndex = pressed;
            _pressedIndex = null;
            _selectOnRelease = false;
            return;
        }

        e.Handled = true;

        // Taken as a copy, so the reorder below works from the dragged set as it was at release.
        var moved = _moved.ToList();
        var gap = _gap;
        StopDrag();
        // StopDrag has already cleared the dragging flag, so the capture-lost handler does not
        // cancel and slide back here.
        e.Pointer.Capture(null);

        // ReSharper disable once ConditionIsAlwaysTrueOrFalseAccordingToNullableAPIContract
        if (_list.DataContext is IReorderableItems { CanReorderItems: false })
        {
            // The model refused reordering while the drag was under way, so the rows animate home
            // instead.
            SlideBack();
            return;
        }

        // Transforms are cleared before the model reorders, so no row keeps an offset meant for
        // its old place.
        ReleaseAll();

        if (_list.DataContext is IReorderableItems model)
        {
            // NewIndices builds the order from the dragged set and the gap; when ChangesOrder
            // reports no change, the model is not touched.
            var order = PageMoves.NewIndices(_list.ItemCount, moved, gap);
            if (PageMoves.ChangesOrder(order))
            {
                // Keys are read before ReorderItems, while indices still refer to the old order.
                var files = moved.Select(FileAt).ToList();
                // Suspended while the model reorders, and resumed once the selection is restored.
                FileList.SuspendCurrentItem(_list, true);
                model.ReorderItems(order);
                Select(files);
            }
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape while dragging cancels, and is marked handled so the list does not act on it.
        if (_dragging && e.Key == Key.Escape)
        {
            CancelDrag();
            e.Handled = true;
            return;
        }

        // Command+Up/Down moves the selected rows one step, when no drag is in progress.
        var commandKey = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
        if (!_dragging && e.Key is Key.Up or Key.Down)
            if (e.KeyModifiers.HasFlag(commandKey))
                if (_list.DataContext is IReorderableItems keyboardItems)

        {
            // Handled even when reordering is off, so Command or Control with Up or Down never
            // falls through to the list's own navigation.
            e.Handled = true;
            if (!keyboardItems.CanReorderItems)
                return;

            var selected = SelectedIndices();
            // Up steps each selected row by -1 and Down by +1; a null result means nothing can
            // move, for example a selected first row with Up.
            var order = PageMoves.StepEach(_list.ItemCount, selected, e.Key == Key.Up ? -1 : 1);
            if (order is null)
                return;

            // The keyboard moves the same way a drag does: the strip is suspended for the
            // reorder and resumed once the selection is restored.
            var files = selected.Select(FileAt).ToList();
            var focused = FocusedFile();
            FileList.SuspendCurrentItem(_list, true);
#pragma warning disable OLT10
            keyboardItems.ReorderItems(order);
#pragma warning restore OLT10
            Select(files, focused);
        }
    }

    /// <summary>Indices of the selected rows, in list order.</summary>
    private List<int> SelectedIndices() => [.. _list.Selection.SelectedIndexes.Order()];

    /// <summary>The key the model uses for <paramref name="item"/>; the item itself otherwise.</summary>
    private object FileOf(object? item) =>
        _list.DataContext is IReorderableItems { } model ? model.KeyOf(item) : item!;

    /// <summary>The file a row holds - by index, not container.</summary>
    private object FileAt(int index) => FileOf(_list.Items[index]!);

    #endregion

    #region After "drag"

    /// <summary>
    /// The file of the focused row, if any. Must be read before the move.
    /// </summary>
    private object? FocusedFile()
    {
        // Only a focused element inside one of this list's rows yields a file; focus elsewhere
        // gives null and no focus is restored.
        var focused = TopLevel.GetTopLevel(_list)?.FocusManager?.GetFocusedElement() as Visual;
        var row = focused?.FindAncestorOfType<ListBoxItem>(true);
        return row is null ? null : FileOf(row.DataContext);
    }

    /// <summary>Select the previously selected files (in their new places) and keep the focused one visible.</summary>
    private void Select(List<object> files, object? focused = null)
    {
        // Posted rather than run: the model has just been rebuilt, and the ListBox
        // resets its own selection while it re-binds. Setting it first gets it stomped.
        Dispatcher.UIThread.Post(() =>
        {
            // finally resumes the current item even if restoring the selection throws, so the
            // suspension from before the reorder never stays in force.
            try { SelectNow(files, focused); }
            finally { FileList.SuspendCurrentItem(_list, false); }
        }, DispatcherPriority.Background);
    }

    private void SelectNow(List<object> files, object? focused)
    {
        var rows = _list.Items.Cast<object>().ToList();
        // Rows are matched by key, because after the model rebuilds, the item objects may not be
        // those held before.
        var selected = rows.Where(item => files.Contains(FileOf(item))).ToList();

        // Diffed rather than reassigned: add the rows that are missing, then remove
        // the ones that are no longer selected.
        var selectedItems = _list.SelectedItems;
        if (selectedItems is not null)
        {
            // Adds come first, so a row that stays selected is never removed and added again.
            foreach (var item in selected.Where(i => !selectedItems.Contains(i)))
                selectedItems.Add(item);
            foreach (var item in selectedItems.Cast<object>().Where(i => !selected.Contains(i)).ToList())
                selectedItems.Remove(item);
        }

        var first = rows.FindIndex(item => files.Contains(FileOf(item)));
        var last = rows.FindLastIndex(item => files.Contains(FileOf(item)));
        if (first >= 0)
            BringIntoView(first, last);

        if (focused is not null)
        {
            var index = rows.FindIndex(item => Equals(FileOf(item), focused));
            // Focus goes to the focused file's new row, else the first selected row, else row 0.
            var container = _list.ContainerFromIndex(index >= 0 ? index : (first >= 0 ? first : 0));
            container?.Focus(NavigationMethod.Directional);
            container?.BringIntoView();
        }
    }

    /// <summary>Scroll only enough that the rows from <paramref name="first"/> to <paramref name="last"/> are all visible.</summary>
    private void BringIntoView(int first, int last)
    {
        // A first row with no realised container cannot be measured, so nothing scrolls.
        if (_list.ContainerFromIndex(first) is not { } top)
            return;

        // A span taller than the view cannot be shown whole - its top is the best that can be done.
        var span = (_list.ContainerFromIndex(last) ?? top).Bounds.Bottom - top.Bounds.Top;
        // With no scroll viewer there is no height limit, so the whole span is requested; for
        // example a span of 300 in a 200-high view asks for 200 from its top.
        var room = (_scrollViewer ??= ScrollViewerOf(_list))?.Viewport.Height ?? double.PositiveInfinity;
        top.BringIntoView(new Rect(0, 0, top.Bounds.Width, Math.Min(span, room)));
    }

    #endregion

    #region Geometry

    private bool BeginDrag(int pressed, IPointer pointer)
    {
        // ReSharper disable once ConditionIsAlwaysTrueOrFalseAccordingToNullableAPIContract
        if (_list.DataContext is not IReorderableItems model || !model.CanReorderItems
            || _list.ContainerFromIndex(pressed) is not { } source)
            return false;

        // Dragging a selected row moves the whole selection; dragging an unselected row first
        // selects it alone.
        _moved = SelectedIndices();
        if (!_moved.Contains(pressed))
        {
            _list.SelectedIndex = pressed;
            _moved = [pressed];
        }

        // Dragging every row would change nothing.
        if (_moved.Count >= _list.ItemCount)
            return false;

        _dragging = true;
        // Invalidates any slide-back timer from an earlier drag, which checks this count before
        // releasing rows.
        _slides++;
        _selectOnRelease = false;
        _gap = PageMoves.BlockStartForGap(_moved, _moved[0]);
        // _pressedAt and Bounds.Position are both in panel space, so this is the pointer's offset
        // within the row.
        _grabOffset = _pressedAt - source.Bounds.Position;

        // Every pointer event below goes through the ListBox, whatever row is under the pointer.
        pointer.Capture(_list);
        _list.Cursor = new Cursor(StandardCursorType.DragMove);
        // No tooltips while dragging.
        ToolTip.SetServiceEnabled(_list, false);

        // A timer drives the auto-scroll: the pointer rests at the edge while the list
        // scrolls, so no pointer events arrive.
        _autoScroll = new DispatcherTimer(TimeSpan.FromMilliseconds(30), DispatcherPriority.Input,
            (_, _) => AutoScroll());
        _autoScroll.Start();
        return true;
    }

    /// <summary>
    /// Shared by release and cancel; it resets input state only, and leaves transforms and disabled
    /// controls for SlideBack or ReleaseAll.
    /// </summary>
    private void StopDrag()
    {
        _autoScroll?.Stop();
        _autoScroll = null;
        // Forgotten so the next drag looks the scroll viewer up again, as the template or extent
        // may have changed.
        _scrollViewer = null;
        _dragging = false;
        _pressedIndex = null;
        _list.Cursor = null;
        _list.ClearValue(ToolTip.ServiceEnabledProperty);
    }

    /// <summary>Let go before the model changed: put everything back where it was.</summary>
    private void CancelDrag()
    {
        StopDrag();
        SlideBack();
    }

    /// <summary>
    /// Every row slides back over <see cref="SlideDuration" />, and the rows are released
    /// once the slide has run - unless a new drag has begun meanwhile.
    /// </summary>
    private void SlideBack()
    {
        foreach (var row in _list.GetRealizedContainers())
            Slide(row, new Vector(0, 0));

        // The count when the slide starts; a drag begun before the delay runs out advances it and
        // the release is skipped.
        var slide = _slides;
        DragSlides.AfterSlide(() =>
        {
            if (slide == _slides && !_dragging)
                ReleaseAll();
        }, SlideDuration);
    }

    /// <summary>
    /// Scroll while the pointer is near an edge of the view, without the pointer moving.
    /// </summary>
    private void AutoScroll()
    {
        if (_scrollViewer is not { } scroll)
            return;

        var height = scroll.Bounds.Height;
        var y = _pointerInView.Y;
        // The step grows from zero at the edge band's inner limit: in a 400-high view, y 10 gives
        // -16*(40-10)/40 = -12 and y 390 gives +12.
        var step = y < AutoScrollEdge ? -AutoScrollMaxStep * (AutoScrollEdge - y) / AutoScrollEdge
                 : y > height - AutoScrollEdge ? AutoScrollMaxStep * (y - (height - AutoScrollEdge)) / AutoScrollEdge
                 : 0;
        if (step == 0)
            return;

        var max = Math.Max(0, scroll.Extent.Height - scroll.Viewport.Height);
        // The step is capped at 16 either way (y -20 gives -24, used as -16), and the offset stays
        // between 0 and the extent minus the viewport.
        scroll.Offset = scroll.Offset.WithY(Math.Clamp(scroll.Offset.Y + Math.Clamp(step, -AutoScrollMaxStep, AutoScrollMaxStep), 0, max));

        // The pointer did not move, but the panel did under it.
        if (scroll.TranslatePoint(_pointerInView, Panel) is { } position)
            Update(position);
    }

    /// <summary>
    /// Find the gap under the dragged thumbnail, and slide the rest to open it there.
    /// </summary>
    private void Update(Point position)
    {
        // Every row's container is needed, because the preview stacks all rows from the first
        // one's top.
        var rows = Enumerable.Range(0, _list.ItemCount).Select(i => _list.ContainerFromIndex(i)).ToList();
        if (rows.Any(c => c is null))
            return; // A row not realised cannot be measured or moved.

        // Runs on every update but acts only once per drag, as DisableControls returns while it
        // holds any handles.
        DisableControls();

        // Every row keeps its height; with the dragged rows taken out of the order, the
        // tops follow from the first row's top and the spacing between rows.

        var heights = rows.Select(c => c!.Bounds.Height).ToArray();
        var top = rows.Count > 0 ? rows[0]!.Bounds.Y : 0;
        // The gap between rows 0 and 1: for example, row 0 ending at 60 with row 1 at 68 gives
        // spacing 8, and negative overlaps count as 0.
        var spacing = rows.Count > 1 ? Math.Max(0, rows[1]!.Bounds.Y - rows[0]!.Bounds.Bottom) : 0;

        var grab = position - _grabOffset;

        // The gap is where the centre of the first dragged row would land.

        var dragged = rows[_moved[0]]!;
        // The centre is the dragged row's top at the pointer plus half its height, so the gap
        // moves once that centre passes a kept row's centre.
        _gap = GapFor(grab.Y + dragged.Bounds.Height / 2, heights, top, spacing);

        var layout = Layout(PreviewOrder(heights.Length), heights, top, spacing);

        for (var i = 0; i < rows.Count; i++)
            if (!_moved.Contains(i))
                Slide(rows[i]!, new Vector(0, layout[i] - rows[i]!.Bounds.Y));

        // The dragged rows follow the pointer as a stack drawn above the others.
        for (var stack = 0; stack < _moved.Count; stack++)
        {
            var card = rows[_moved[stack]]!;
            // No transition: the stack follows the pointer directly.
            card.Transitions = null;
            // The first dragged row is drawn on top; rows past the fourth stay in the stack but
            // are fully transparent.
            card.ZIndex = 100 - stack;
            card.Opacity = stack < StackShown ? 1 : 0;
            card.Classes.Set("dragging", true);
            // Bounds.Position is subtracted because the render transform is relative to the row's
            // layout place; each later row is offset by 6 down and right.
            card.RenderTransform = Translate(grab + new Point(stack * StackStep, stack * StackStep) - card.Bounds.Position);
        }

    }

    /// <summary>The order the rows will have if the dragged thumbnail goes into the gap.</summary>
    private List<int> PreviewOrder(int count)
    {
        var kept = Enumerable.Range(0, count).Except(_moved).ToList();
        // Clamped so a gap from an earlier layout can never index past the kept rows.
        var at = Math.Clamp(_gap, 0, kept.Count);
        var order = new List<int>();
        order.AddRange(kept.Take(at));
        order.AddRange(_moved);
        // For example, 5 rows with rows 1 and 3 dragged and gap 2: kept is [0,2,4], giving
        // [0,2,1,3,4].
        order.AddRange(kept.Skip(at));
        return order;
    }

    /// <summary>Where the gap lies, as the number of <i>kept</i> rows that remain above it (0..n).</summary>
    private int GapFor(double centreY, double[] heights, double top, double spacing)
    {
        // Laid out with the current gap, so the kept rows are measured where they are now shown.
        var order = PreviewOrder(heights.Length);
        var at = Layout(order, heights, top, spacing);
        var kept = order.Where(i => !_moved.Contains(i)).ToList();

        for (var j = 0; j < kept.Count; j++)
            if (centreY < at[kept[j]] + heights[kept[j]] / 2)
                return j;

        return kept.Count;
    }

    /// <summary>Tops for the rows, stacked in the given order.</summary>
    private static double[] Layout(List<int> order, double[] heights, double top, double spacing)
    {
        var at = new double[heights.Length];
        var y = top;
        foreach (var i in order)
        {
            // Results are indexed by row, not by position in the order: order [0,2,1], heights
            // [50,40,30], top 10, spacing 4 give tops 10, 98 and 64.
            at[i] = y;
            y += heights[i] + spacing;
        }
        return at;
    }

    /// <summary>Slide the control to the offset, animating its render transform.</summary>
    private static void Slide(Control control, Vector offset)
    {

        // Created once per row and kept; the dragged rows set Transitions to null, so they get a
        // fresh one if they slide later.
        control.Transitions ??=
        [
            new TransformOperationsTransition
            {
                Property = Visual.RenderTransformProperty,
                Duration = SlideDuration,
                Easing = new CubicEaseOut(),
            },
        ];
        control.RenderTransform = Translate(offset);
    }

    private static ITransform Translate(Vector offset)
    {
        var builder = TransformOperations.CreateBuilder(1);
        builder.AppendTranslate(offset.X, offset.Y);
        return builder.Build();
    }

    #endregion

    #region Other processes

    // Each control is disabled at animation priority and enabled again by disposing
    // the handle that returns, so a value set on it meanwhile is kept.

    private void DisableControls()
    {
        if (_disabledWhileDragging.Count > 0)
            return;

        foreach (var control in _list.GetRealizedContainers()
                     .SelectMany(c => c.GetVisualDescendants())
                     .OfType<InputElement>()
                     .Where(c => c is Button or TextBox or ComboBox or NumericUpDown or Slider))
        {
            // Animation priority outranks the control's own value, so disposing the handle brings
            // back whatever value it has then.
            var key = control.SetValue(InputElement.IsEnabledProperty, false, BindingPriority.Animation);
            if (key is not null)
                _disabledWhileDragging.Add(key);
        }
    }

    private void ReleaseAll()
    {
        foreach (var key in _disabledWhileDragging)
            key.Dispose();
        _disabledWhileDragging.Clear();

        foreach (var row in _list.GetRealizedContainers())
        {
            // Transitions go first, so clearing the render transform snaps each row home instead
            // of animating.
            row.Transitions = null;
            row.RenderTransform = null;
            row.ZIndex = 0;
            row.Opacity = 1;
            // All realised rows are reset, not only the dragged ones, so no slid row keeps its
            // offset.
            row.Classes.Remove("dragging");
        }
    }

    #endregion
}
