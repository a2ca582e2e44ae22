/*
 * Turns a plain left-button press on a page thumbnail into a drag that floats the held pages over
 * the scroller while the other pages reflow around a gap. On release it either asks the pagination
 * view model to move those pages or slides everything back. Control runs from press to move, where
 * the threshold leads to BeginDrag and then Update, and ends with release or Escape, which call
 * StopDrag followed by SlideBack or MovePagesToAsync with ShownAgain. Update passes the held
 * page's centre to the abstract Arrange and then calls Float for each held page, and the
 * AutoScroll timer feeds Update while the pointer rests near an edge. ReleaseAll undoes every
 * transform, z-order, opacity, clipping and chrome change a drag made, and the _slides counter
 * keeps a late release from undoing a newer drag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.VisualTree;
using rallezo.Behaviors;
using rallezo.Controls;
using Page = rallezo.Controls.Page;
using rallezo.Services.Pdf;
using rallezo.ViewModels.Pagination;

namespace rallezo.Views.Pagination;

/// <summary>
/// Dragging pages apart or back together — the reordering and the append that
/// both start by grabbing a page. The page is never outside the scroller's tree, so the
/// pointer keeps working without exception; the other pages move only to preview what
/// will happen on release.
/// </summary>
public abstract partial class PageDrag
{
    protected PageDrag(
        Control view,
        ScrollViewer scrollViewer,
        Control items,
        Control? leadingButtons,
        Func<IReadOnlyList<PageThumbnailViewModel>> pages
    )
    {
        _view = view;
        _scrollViewer = scrollViewer;
        // Without leading buttons a detached stand-in takes their opacity changes.
        _leadingButtons = leadingButtons ?? new Panel();
        _pages = pages;
        // Tunnel with handledEventsToo, so the press is seen before a page's own handling can
        // mark it handled.
        items.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed,
            RoutingStrategies.Tunnel, handledEventsToo: true);
        items.AddHandler(InputElement.PointerMovedEvent, OnPointerMoved,
            RoutingStrategies.Bubble, handledEventsToo: true);
        items.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased,
            RoutingStrategies.Bubble, handledEventsToo: true);
        view.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>The panel that lays out the pages; drag positions are in its coordinates.</summary>
    protected abstract Panel ItemsPanel { get; }

    /// <summary>The pages view; its data context gives the pages and its ancestor the pagination.</summary>
    private readonly Control _view;
    /// <summary>The insert buttons before the first page, faded out while pages float.</summary>
    private readonly Control _leadingButtons;
    /// <summary>Each control raised by Float, with the z-index ReleaseAll puts back.</summary>
    private readonly Dictionary<Control, int> _raised = new();
    /// <summary>The page dropped on, whose preview stays paused until the pointer leaves it.</summary>
    private Page? _pausedPage;

    /// <summary>
    /// A press is a drag once the pointer has moved this far; until then it is a click or
    /// a selection gesture and nothing moves.
    /// </summary>
    private const double DragThreshold = 6;

    /// <summary>
    /// Within this distance of the scroller's top or bottom edge the view scrolls so the
    /// move can reach pages otherwise hidden — bigger for a faster scroll, tapering to
    /// nothing at the edge.
    /// </summary>
    private const double AutoScrollEdge = 48;

    /// <summary>Most the view scrolls per tick — a fast but steerable speed.</summary>
    private const double AutoScrollMaxStep = 24;

    /// <summary>Each further held page is dragged along this far to the right and down.</summary>
    private const double StackStep = 6;

    /// <summary>
    /// Upper bound on how long ShownAgain waits for PagesShown before it releases the drag's
    /// visuals anyway.
    /// </summary>
    private static readonly TimeSpan ShownAgainTimeout = TimeSpan.FromMilliseconds(500);

    /// <summary>How long each page takes to slide back — brisk, stays responsive.</summary>
    protected static readonly TimeSpan SlideDuration = TimeSpan.FromMilliseconds(160);

    /// <summary>How many pages are drawn fanned out beneath the one the pointer holds.</summary>
    private const int StackShown = 4;

    /// <summary>
    /// Gives the pointer position used for edge distances and holds the offset that AutoScroll
    /// changes.
    /// </summary>
    private readonly ScrollViewer _scrollViewer;
    /// <summary>
    /// Read on every access, so Pages always reflects the current list rather than a snapshot.
    /// </summary>
    private readonly Func<IReadOnlyList<PageThumbnailViewModel>> _pages;
    /// <summary>
    /// Document index of the pressed page; null when no press is pending, and OnPointerMoved does
    /// nothing while it is null.
    /// </summary>
    private int? _pressedIndex;
    /// <summary>
    /// In ItemsPanel coordinates, used both for the drag threshold and for the grab offset.
    /// </summary>
    private Point _pressedAt;
    private bool _dragging;
    /// <summary>
    /// Distance from the held page's top-left corner to the press, subtracted from the pointer so
    /// the page does not jump to it.
    /// </summary>
    private Point _grabOffset;
    /// <summary>
    /// Last pointer position in scroller coordinates, kept so AutoScroll can place the pages again
    /// when no move event arrives.
    /// </summary>
    private Point _pointerInView;
    private DispatcherTimer? _autoScroll;
    private bool _previewsPaused;
    /// <summary>
    /// Ancestors whose clipping Unclip turned off; ReleaseAll turns it back on and empties the
    /// list.
    /// </summary>
    private readonly List<Visual> _unclipped = [];
    /// <summary>
    /// Bumped at each drag start; deferred releases capture it and act only if it is unchanged and
    /// no drag is running.
    /// </summary>
    private int _slides;
    private bool _hoverSuspended;

    /// <summary>
    /// Where each page goes while the held ones are floated at <paramref name="heldCentre"/>
    /// — the other pages closing the gap and the insertion point opening one.
    /// </summary>
    protected abstract void Arrange(Point heldCentre);

    /// <summary>Whether the pages show their preview tooltips once previews resume.</summary>
    protected virtual bool ShowsPreviews => true;

    /// <summary>The pages being dragged, in document order.</summary>
    protected List<int> Moved { get; private set; } = [];

    /// <summary>Where the held pages are inserted — how many of the rest come first.</summary>
    protected int Gap { get; set; }

    /// <summary>The page thumbnails rendered by the scroller's items.</summary>
    protected IReadOnlyList<PageThumbnailViewModel> Pages => _pages();

    /// <summary>The page in the scroller with this document index.</summary>
    protected virtual Page? PageAt(int pageIndex) =>
        AllPages().FirstOrDefault(p => p.PageIndex == pageIndex);

    /// <summary>Every page laid out in the scroller.</summary>
    protected IEnumerable<Page> AllPages() =>
        ItemsPanel.GetVisualDescendants().OfType<Page>();

    /// <summary>
    /// The order the pages will have once the held pages are inserted at the gap.
    /// </summary>
    protected List<int> PreviewOrder()
    {
        // Example: 5 pages, Moved [1,3], Gap 2 gives rest [0,2,4], then [0,2] + [1,3] + [4] =
        // [0,2,1,3,4]; a negative gap puts the held pages first, and one past the rest puts them
        // last.
        var rest = Enumerable.Range(0, Pages.Count).Except(Moved).ToList();
        var others = Math.Clamp(Gap, 0, rest.Count);
        var order = new List<int>();
        order.AddRange(rest.Take(others));
        order.AddRange(Moved);
        order.AddRange(rest.Skip(others));
        return order;
    }

    /// <summary>
    /// A page's top-left corner laid out in the scroller — its
    /// <see cref="Visual.Bounds"/> are relative to its parent, so they are translated
    /// to the panel instead.
    /// </summary>
    protected Point LayoutPosition(Page page)
    {
        var parent = page.GetVisualParent();
        // Falls back to the page's own bounds when it has no parent or the translation yields
        // null.
        return parent?.TranslatePoint(page.Bounds.Position, ItemsPanel) ?? page.Bounds.Position;
    }

    /// <summary>
    /// The item around a page laid out by the panel — the panel's direct child that
    /// holds it, since moving only the page leaves that item where it was.
    /// </summary>
    protected Control? ItemOf(Visual page)
    {
        var item = page;
        // Stops when the parent is the panel, so a page that is itself the panel's child is
        // returned as its own item; a page outside the panel yields null.
        while (item is not null && item.GetVisualParent() != ItemsPanel)
            item = item.GetVisualParent();
        return item as Control;
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Cleared first so a press that fails any check below leaves no drag pending.
        _pressedIndex = null;
        // Shift and the accelerator (Command on macOS, Control elsewhere) are left for selection,
        // so only plain left-button presses can start a drag.
        var accelerator = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
        if (!e.GetCurrentPoint(ItemsPanel).Properties.IsLeftButtonPressed
            || e.KeyModifiers.HasFlag(KeyModifiers.Shift)
            || e.KeyModifiers.HasFlag(accelerator))
            return;
        // A press on a button inside a page is left to that button.
        if (e.Source is not Visual source || source.FindAncestorOfType<Button>(includeSelf: true) is not null)
            return;
        var page = source.FindAncestorOfType<Page>(includeSelf: true);
        if (page is null) return;
        _pressedIndex = page.PageIndex;
        _pressedAt = e.GetPosition(ItemsPanel);
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        // Any move ends the hover suspension that follows a drop; ResumeHover does nothing while
        // dragging.
        ResumeHover();
        // After a drop, the page under the pointer is tracked so its preview stays paused until
        // the pointer leaves it.
        if (_previewsPaused && !_dragging)
            PausePreviewsOver(e.Source is Visual source
                ? source.FindAncestorOfType<Page>(includeSelf: true)
                : null);
        if (_pressedIndex is not { } pressed) return;
        // Kept even before the drag starts, so AutoScroll has a position from its first tick.
        _pointerInView = e.GetPosition(_scrollViewer);
        var position = e.GetPosition(ItemsPanel);
        if (!_dragging)
        {
            // The press stays a click only while both axes are under the threshold, so moving 4 px
            // right and 7 px down begins the drag.
            if (Math.Abs(position.X - _pressedAt.X) < DragThreshold
                && Math.Abs(position.Y - _pressedAt.Y) < DragThreshold)
                return;
            if (!BeginDrag(pressed, e.Pointer))
            {
                // A refused drag forgets the press, so later moves of the same press do not try
                // again.
                _pressedIndex = null;
                return;
            }
        }
        Update(position);
    }

    private async void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A press that never passed the threshold is a click, so the event is left unhandled for
        // selection.
        if (!_dragging)
        {
            _pressedIndex = null;
            return;
        }
        e.Handled = true;
        // Copied so the values handed to the view model are not the ones a later BeginDrag
        // replaces.
        var moved = Moved.ToList();
        var gap = Gap;
        StopDrag();
        e.Pointer.Capture(null);
        var paginations = (_view.FindAncestorOfType<PaginationView>(false)?.DataContext) as PaginationViewModel;
        // Nothing moves when there is no pagination view model or the new indices keep the old
        // order, such as a page dropped back where it started.
        if (paginations is null || !PageMoves.ChangesOrder(PageMoves.NewIndices(Pages.Count, moved, gap)))
        {
            SlideBack();
            return;
        }
        // Hold the drag's visual state until the built pages arrive — clearing it now
        // reverts a page that is only a placeholder until the next build, and lifting
        // the hover suppression reveals stale actions over it.
        var shownAgain = ShownAgain();
        await paginations.MovePagesToAsync(moved, gap);
        await shownAgain;
    }

    /// <summary>
    /// Clears the drag once the scroller has shown the pages again, or after a timeout,
    /// unless a later drag has begun since.
    /// </summary>
    private Task ShownAgain()
    {
        var done = new TaskCompletionSource();
        var pages = _view.DataContext as IPagesViewModel;
        // Captured so the release is skipped if another drag has started by the time it runs.
        var slide = _slides;
        DispatcherTimer? timeout = null;
        void Released()
        {
            // Released can be reached from both PagesShown and the timer, and only the first call
            // acts.
            if (done.Task.IsCompleted) return;
            timeout?.Stop();
            if (pages is not null) pages.PagesShown -= Shown;
            if (slide == _slides && !_dragging)
            {
                ReleaseAll();
                // Hover stays off after the drop until the pointer moves again.
                SuspendHover();
            }
            done.SetResult();
        }
        void Shown(object? sender, EventArgs args) => Released();
        if (pages is not null) pages.PagesShown += Shown;
        // A move the scroller does not report would otherwise hold the drag forever,
        // so it is released after a timeout as well.
        timeout = new DispatcherTimer(ShownAgainTimeout, DispatcherPriority.Background,
            (_, _) => Released());
        // The first tick calls Released, which stops the timer.
        timeout.Start();
        return done.Task;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape is consumed only during a drag and otherwise passes on.
        if (_dragging && e.Key == Key.Escape)
        {
            CancelDrag();
            e.Handled = true;
        }
    }

    private bool BeginDrag(int pressed, IPointer pointer)
    {
        var all = Pages;
        // Selection is not touched — dragging a selected page carries the selected
        // pages, still selected, to their new place.
        Moved = all.Where(p => p.PageModel.IsSelected).Select(p => p.PageIndex).Order().ToList();
        if (!Moved.Contains(pressed)) Moved = [pressed];
        // Moving every page leaves no other page to reorder around, so no drag starts.
        if (Moved.Count >= all.Count) return false;
        var held = PageAt(pressed);
        // Refused while the pressed page is not laid out or any carried page is not built yet.
        if (held is null || all.Any(p => !p.IsBuilt && Moved.Contains(p.PageIndex))) return false;
        _dragging = true;
        _slides++;
        // Runs before any page floats, so held pages can draw over neighbours outside their
        // containers.
        Unclip();
        Gap = PageMoves.BlockStartForGap(Moved, Moved[0]);
        // Where the pointer holds the page — it stays on the page it touched, whatever
        // stack is drawn beneath it.
        _grabOffset = _pressedAt - LayoutPosition(held);
        // Captured on the panel so moves and the release still arrive after the pointer leaves the
        // page.
        pointer.Capture(ItemsPanel);
        ItemsPanel.Cursor = new Cursor(StandardCursorType.DragMove);
        // A pointer held still at an edge raises no moves, so a timer keeps scrolling.
        _autoScroll = new DispatcherTimer(TimeSpan.FromMilliseconds(30), DispatcherPriority.Input,
            (_, _) => AutoScroll());
        _autoScroll.Start();
        return true;
    }

    private void StopDrag()
    {
        _leadingButtons.Opacity = 1;
        // Set so the page dropped on keeps its preview paused until the pointer leaves it;
        // transforms are undone later by SlideBack or ShownAgain.
        _previewsPaused = true;
        _pausedPage = null;
        _autoScroll?.Stop();
        _autoScroll = null;
        _dragging = false;
        _pressedIndex = null;
        ItemsPanel.Cursor = null;
    }

    /// <summary>Cancelled — the pages slide back to where they were.</summary>
    private void CancelDrag()
    {
        StopDrag();
        SlideBack();
    }

    /// <summary>
    /// Slides every page back to where the scroller laid it out, then releases them.
    /// </summary>
    private void SlideBack()
    {
        // Items and pages both return to a zero offset, animated because Slide adds a transition
        // where Float removed it.
        foreach (var control in ItemsPanel.Children.OfType<Control>()) Slide(control, new Vector());
        foreach (var page in AllPages()) Slide(page, new Vector());
        var slide = _slides;
        // Released only after the slide: chrome that came back early sat over the other
        // pages while they were still moving back. A later drag is left
        // alone.
        DragSlides.AfterSlide(() =>
        {
            // Skipped if another drag has begun, since that drag now owns the visuals.
            if (slide == _slides && !_dragging) ReleaseAll();
        }, SlideDuration);
    }

    /// <summary>
    /// Scrolls the view while the drag is held at either edge, placing the held pages
    /// at the pointer again as the view moves under it.
    /// </summary>
    private void AutoScroll()
    {
        var height = _scrollViewer.Bounds.Height;
        var y = _pointerInView.Y;
        // Example: with a 400 px tall view, y = 12 gives -24 × 36 / 48 = -18 and y = 390 gives 24
        // × 38 / 48 = 19, while y between 48 and 352 gives 0.
        var step = y < AutoScrollEdge ? -AutoScrollMaxStep * (AutoScrollEdge - y) / AutoScrollEdge
            : y > height - AutoScrollEdge ? AutoScrollMaxStep * (y - (height - AutoScrollEdge)) / AutoScrollEdge
            : 0;
        if (step == 0) return;
        var before = _scrollViewer.Offset.Y;
        // Never below zero, so content shorter than the viewport cannot scroll.
        var maximum = Math.Max(0, _scrollViewer.Extent.Height - _scrollViewer.Viewport.Height);
        _scrollViewer.Offset = _scrollViewer.Offset.WithY(
            Math.Clamp(before + Math.Clamp(step, -AutoScrollMaxStep, AutoScrollMaxStep), 0, maximum));
        // The panel moved under a still pointer, so the pointer is translated into panel
        // coordinates again.
        if (_scrollViewer.TranslatePoint(_pointerInView, ItemsPanel) is { } position) Update(position);
    }

    /// <summary>
    /// The held pages at the pointer, the others opening and closing the gap around
    /// them.
    /// </summary>
    private void Update(Point position)
    {
        HideChrome();
        // The page sits where the pointer put it, kept at the grab point, and the stack
        // is drawn below it.
        var heldAt = position - _grabOffset;
        // When the first held page is not laid out, Arrange is skipped for this move, but the
        // pages still float.
        if (PageAt(Moved[0]) is { } first)
            Arrange(heldAt + new Point(first.Bounds.Width / 2, first.Bounds.Height / 2));
        // The held items are reset to one level first, so the group keeps its own
        // stacking whatever order the scroller built them in.
        var group = Moved.OrderBy(i => i != _pressedIndex).Select(PageAt).ToList();
        // Reset first because Float only raises with Math.Max, which would otherwise keep a higher
        // value from an earlier move.
        foreach (var page in group.OfType<Page>())
            if (ItemOf(page) is { } origin) origin.ZIndex = 0;
        // Every held page is then floated, deeper ones further along the stack.
        for (var depth = 0; depth < group.Count; depth++)
            if (group[depth] is { } page)
                Float(page, heldAt + new Point(depth * StackStep, depth * StackStep), depth);
    }

    /// <summary>
    /// Moves a held page from where the scroller laid it out to <paramref name="at"/>,
    /// raising its item and ancestors so it is drawn over the pages around it; deeper
    /// pages of a stack are hidden beyond the ones shown.
    /// </summary>
    private void Float(Page page, Point at, int depth)
    {
        var item = ItemOf(page);
        if (item is not null)
        {
            // The item is cleared of motion so only the page inside it moves.
            item.Transitions = null;
            item.RenderTransform = null;
            item.ZIndex = Math.Max(item.ZIndex, 100 - depth);
        }
        // Raised on the way up: a page laid out on an earlier level would otherwise
        // hide behind the later ones.
        var ancestor = page.GetVisualParent();
        while (ancestor is Control raised && raised != item)
        {
            // TryAdd keeps the first value seen, so ReleaseAll restores the original rather than
            // an already raised level.
            _raised.TryAdd(raised, raised.ZIndex);
            raised.ZIndex = Math.Max(raised.ZIndex, 100 - depth);
            ancestor = ancestor.GetVisualParent();
        }
        page.ZIndex = 100 - depth;
        page.Transitions = null;
        // Pages beyond the first four still float with the group but are invisible.
        page.Opacity = depth < StackShown ? 0.9 : 0;
        // Target minus laid-out position, so the transform carries the page from its layout slot
        // to the target.
        page.RenderTransform = Translate(at - LayoutPosition(page));
    }

    /// <summary>
    /// Held pages move as a group, so the scroller's hover chrome — which presumes a
    /// still pointer — and the page captions are not drawn while floating.
    /// </summary>
    private void HideChrome()
    {
        _leadingButtons.Opacity = 0;
        foreach (var button in ItemsPanel.GetVisualDescendants().OfType<Button>()) button.Opacity = 0;
        foreach (var caption in Captions(ItemsPanel)) caption.Opacity = 0;
        foreach (var bar in ItemsPanel.GetVisualDescendants().OfType<PageActionsBar>())
            bar.IsSuppressed = true;
        // Tooltips are turned off for every page, held or not.
        foreach (var page in AllPages()) page.SetCurrentValue(Page.IsToolTipEnabledProperty, false);
    }

    /// <summary>The captions under each page's preview.</summary>
    private static IEnumerable<TextBlock> Captions(Visual within) =>
        within.GetVisualDescendants().OfType<TextBlock>().Where(t => t.Classes.Contains("pageCaption"));

    protected static void Slide(Control control, Vector offset)
    {
        // A transition is added only when none is set, so setting the transform below animates
        // over SlideDuration with ease-out.
        if (control.Transitions is null)
            control.Transitions =
            [
                new TransformOperationsTransition
                {
                    Property = Visual.RenderTransformProperty,
                    Duration = SlideDuration,
                    Easing = new CubicEaseOut()
                }
            ];
        control.RenderTransform = Translate(offset);
    }

    /// <summary>
    /// A single translate operation, the form that the transition in Slide interpolates.
    /// </summary>
    private static ITransform Translate(Vector offset)
    {
        var builder = TransformOperations.CreateBuilder(1);
        builder.AppendTranslate(offset.X, offset.Y);
        return builder.Build();
    }

    /// <summary>
    /// Keeps the preview of the page under the pointer paused after a drop while the
    /// other pages preview again; leaving that page resumes every preview.
    /// </summary>
    private void PausePreviewsOver(Page? page)
    {
        // Leaving all pages, or reaching a page other than the paused one, resumes every preview.
        if (page is null || _pausedPage is not null && page != _pausedPage)
        {
            ResumePreviews();
            return;
        }
        _pausedPage = page;
        if (!ShowsPreviews) return;
        // Tooltips come back on every page but the paused one, which keeps them off.
        foreach (var other in AllPages().Where(p => p != page))
            other.SetCurrentValue(Page.IsToolTipEnabledProperty, true);
    }

    /// <summary>
    /// Stops the pages reacting to hover after a drop, until the pointer moves again.
    /// </summary>
    private void SuspendHover()
    {
        // The afterDrop class stays on the pages until ResumeHover removes it.
        foreach (var page in AllPages()) page.Classes.Add("afterDrop");
        foreach (var bar in ItemsPanel.GetVisualDescendants().OfType<PageActionsBar>())
            bar.IsSuppressed = true;
        _hoverSuspended = true;
    }

    private void ResumeHover()
    {
        if (!_hoverSuspended || _dragging) return;
        _hoverSuspended = false;
        foreach (var page in AllPages()) page.Classes.Remove("afterDrop");
        foreach (var bar in ItemsPanel.GetVisualDescendants().OfType<PageActionsBar>())
            bar.IsSuppressed = false;
    }

    private void ResumePreviews()
    {
        // Acts once per drop and never during a drag.
        if (!_previewsPaused || _dragging) return;
        _previewsPaused = false;
        _pausedPage = null;
        if (!ShowsPreviews) return;
        foreach (var page in AllPages())
            page.SetCurrentValue(Page.IsToolTipEnabledProperty, true);
    }

    /// <summary>Puts back everything the last drag moved, and the visuals it changed.</summary>
    protected void ReleaseAll()
    {
        // Items are reset first, then clipping and raised levels are restored, and both lists are
        // emptied so the next drag starts clean.
        foreach (var item in ItemsPanel.Children.OfType<Control>()) Release(item);
        foreach (var parent in _unclipped) parent.ClipToBounds = true;
        foreach (var (control, zIndex) in _raised) control.ZIndex = zIndex;
        _raised.Clear();
        _unclipped.Clear();
    }

    /// <summary>
    /// Lets every page draw outside the ancestors that clip it, remembering them so
    /// <see cref="ReleaseAll"/> clips them again.
    /// </summary>
    private void Unclip()
    {
        foreach (var page in AllPages())
        {
            var ancestor = page.GetVisualParent();
            while (ancestor is not null && ancestor != ItemsPanel)
            {
                // A container shared by several pages is recorded only once, because its clipping
                // is already off when later pages reach it.
                if (ancestor.ClipToBounds)
                {
                    ancestor.ClipToBounds = false;
                    _unclipped.Add(ancestor);
                }
                ancestor = ancestor.GetVisualParent();
            }
        }
    }

    protected static void Release(Control item)
    {
        // The chrome HideChrome stepped aside comes back, and the captions are put back
        // without waiting for the scroller's next build.
        item.Transitions = null;
        item.RenderTransform = null;
        item.ZIndex = 0;
        item.Opacity = 1;
        foreach (var button in item.GetVisualDescendants().OfType<Button>()) button.Opacity = 1;
        foreach (var caption in Captions(item)) caption.Opacity = 1;
        foreach (var bar in item.GetVisualDescendants().OfType<PageActionsBar>()) bar.IsSuppressed = false;
        // Pages inside the item lose their float too: offset, raised level and the stack opacity.
        foreach (var page in item.GetVisualDescendants().OfType<Page>())
        {
            page.Transitions = null;
            page.RenderTransform = null;
            page.ZIndex = 0;
            page.Opacity = 1;
        }
    }
}
