/*
 * Turns pointer and key input on a canvas inside an editor view into region edits on that view's
 * EditorViewModel: drawing a rectangle or a freehand lasso, moving it, resizing it by its corner
 * handles, and dragging or inserting outline points. A press picks an InteractionMode and records
 * starting values, then attaches move and release handlers to the canvas and captures the pointer.
 * Moves act according to the mode, and release commits any lasso, resets the per-gesture state and
 * detaches those handlers again. Holding Space blocks new gestures, and hovering while no gesture
 * runs only updates the cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using rallezo.Controls;
using rallezo.Domain.Entities;
using rallezo.Services.Editor;
using rallezo.ViewModels.Editor;
using rallezo.Views.Editor;

namespace rallezo.Behaviors;

public partial class CanvasRegionSelectBehavior : Behavior<Control>
{
    /// <summary>
    /// Canvas, view and view model are cached on each accepted press; move, release and ApplyBounds
    /// read these rather than the event sender.
    /// </summary>
    private Canvas? _canvas;
    private EditorView? _editorView;
    private EditorViewModel? _editorViewModel;
    /// <summary>
    /// Press position that stays fixed as the anchor corner while a new region is dragged out.
    /// </summary>
    private Point _start;
    private Point _startOnScreen;
    private Point _previous;

    private enum InteractionMode
    {
        None,
        Pending,
        Selecting,
        Resizing,
        Lassoing,
        Moving,
        DraggingPoint
    }

    private enum ResizeHandle
    {
        None,
        TopLeft,
        TopRight,
        BottomRight,
        BottomLeft
    }

    /// <summary>
    /// What a press on a lasso region did: missed it, was used up as a click, or started a drag.
    /// </summary>
    private enum LassoPress
    {
        Outside,
        OnIt,
        Drag
    }

    /// <summary>
    /// Set by a press, read by every move and reset to None on release.
    /// </summary>
    private InteractionMode _mode = InteractionMode.None;
    private ResizeHandle _activeHandle = ResizeHandle.None;
    /// <summary>
    /// Region bounds as they were at the press; each resize move recomputes from these, so the
    /// edges opposite the dragged corner stay exactly where they were.
    /// </summary>
    private double _startLeft;
    private double _startTop;
    private double _startWidth;
    private double _startHeight;
    private IInputElement? _capturedTo;
    private double _grabDX, _grabDY;
    private bool _spaceHeld = false;
    private (int Ring, int Index)? _draggedPoint;
    private Vector _draggedPointOffset;
    private EditorViewModel.RegionState? _replacedRegion;
    private Cursor? _moveCursor;
    private Cursor? _crossCursor;

    private Dictionary<string, ResizeHandle> _handleTypeLookup;

    /// <summary>
    /// Canvas points of the lasso being drawn, starting at the press point; cleared when a new
    /// lasso begins and again after release.
    /// </summary>
    private readonly List<Point> _lassoPath = [];

    /// <summary>
    /// Focusable lets the control receive the Space key events. Press and hover handlers stay
    /// attached while the behavior is in the tree; move and release handlers are attached only for
    /// the length of one gesture.
    /// </summary>
    protected override void OnAttachedToVisualTree()
    {
        AssociatedObject?.Focusable = true;
        AssociatedObject?.AddHandler(InputElement.PointerPressedEvent, Canvas_PointerPressed, RoutingStrategies.Bubble);
        AssociatedObject?.AddHandler(InputElement.PointerMovedEvent, Canvas_PointerHovered, RoutingStrategies.Bubble);
        AssociatedObject?.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
        AssociatedObject?.AddHandler(InputElement.KeyUpEvent, OnKeyUp, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Gesture handlers are also removed here, so leaving the tree in the middle of a drag leaves
    /// no move or release handler behind.
    /// </summary>
    protected override void OnDetachedFromVisualTree()
    {
        if (AssociatedObject is null) return;

        AssociatedObject.RemoveHandler(InputElement.PointerPressedEvent, Canvas_PointerPressed);
        AssociatedObject.RemoveHandler(InputElement.PointerMovedEvent, Canvas_PointerHovered);
        AssociatedObject.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
        AssociatedObject.RemoveHandler(InputElement.KeyUpEvent, OnKeyUp);
        DetachMoveRelease();
    }

    /// <summary>
    /// Space is tracked so that left presses made while it is held start no gesture at all.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space) _spaceHeld = true;
    }

    private void OnKeyUp(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space) _spaceHeld = false;
    }

    /// <summary>
    /// Resize handles are checked first, so a press on a corner handle resizes even when it lies
    /// inside a lasso; every other press acts only in RegionSelect selection mode.
    /// </summary>
    private void Canvas_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (AssociatedObject is not Canvas canvas) return;

        EditorView? editorView = canvas.FindAncestorOfType<EditorView>();
        if (editorView?.DataContext is not EditorViewModel editorViewModel) return;
        if (!e.Properties.IsLeftButtonPressed || _spaceHeld) return;

        // Stored only once all checks pass; the move and release handlers read these fields rather
        // than their sender.
        _canvas = canvas;
        _editorView = editorView;
        _editorViewModel = editorViewModel;

        var clickPoint = e.GetPosition(canvas);

        if (editorViewModel.IsRegionSelectionAdornerVisible
          && TryGetResizeHandleType(e.Source, out var selectionHandleType))
        {
            _mode = InteractionMode.Resizing;
            _activeHandle = selectionHandleType;
            // Bounds are snapshotted at press time, and every move recomputes from this snapshot,
            // not from the previous move.
            _startLeft = editorViewModel.SelectedRegionLeft;
            _startTop = editorViewModel.SelectedRegionTop;
            _startWidth = editorViewModel.SelectedRegionWidth;
            _startHeight = editorViewModel.SelectedRegionHeight;

            var right = _startLeft + _startWidth;
            var bottom = _startTop + _startHeight;

            // pointer's offset from the corner the handle is dragging, so resizing doesn't jump
            switch (_activeHandle)
            {
                // Example: a press at (103, 52) on the TopLeft handle of a region at (100, 50)
                // gives grab offsets (3, 2).
                case ResizeHandle.TopLeft:
                    _grabDX = clickPoint.X - _startLeft;
                    _grabDY = clickPoint.Y - _startTop;
                    break;
                case ResizeHandle.TopRight:
                    _grabDX = clickPoint.X - right;
                    _grabDY = clickPoint.Y - _startTop;
                    break;
                case ResizeHandle.BottomRight:
                    _grabDX = clickPoint.X - right;
                    _grabDY = clickPoint.Y - bottom;
                    break;
                case ResizeHandle.BottomLeft:
                    _grabDX = clickPoint.X - _startLeft;
                    _grabDY = clickPoint.Y - bottom;
                    break;
            }

            // Capture keeps move and release events coming to the canvas even after the pointer
            // leaves it, and Handled stops the press reaching other handlers.
            AttachMoveRelease();
            _capturedTo = canvas;
            e.Pointer.Capture(_capturedTo);
            e.Handled = true;
            return;
        }

        if (editorViewModel.SelectionMode != rallezo.Domain.Entities.SelectionMode.RegionSelect) return;

        if (editorViewModel.IsLassoRegion)
        {
            // Outside lets the press fall through and start a new region; OnIt means it was used
            // up as a click, so no handlers are attached and the pointer is not captured.
            var pressed = OnLassoRegionPressed(editorViewModel, clickPoint, e.ClickCount);
            if (pressed != LassoPress.Outside)
            {
                if (pressed == LassoPress.Drag)
                {
                    AttachMoveRelease();
                    _capturedTo = canvas;
                    e.Pointer.Capture(_capturedTo);
                }

                e.Handled = true;

                return;
            }
        }

        // The canvas position is used for drawing; the top-level position is used only to measure
        // the drag threshold.
        _start = clickPoint;
        _startOnScreen = e.GetPosition(TopLevel.GetTopLevel(canvas));
        // If the pointer is released while still Pending, release only resets state and any
        // existing region stays untouched.
        _mode = InteractionMode.Pending;
        _activeHandle = ResizeHandle.None;

        AttachMoveRelease();
        _capturedTo = canvas;
        e.Pointer.Capture(_capturedTo);
        e.Handled = true;
    }

    /// <summary>
    /// An existing point under the click is grabbed first; otherwise InsertRegionPointAt is tried,
    /// and if that also yields null the click is tested against the lasso interior.
    /// </summary>
    private LassoPress OnLassoRegionPressed(EditorViewModel editorViewModel, Point click, int clickCount)
    {
        if (editorViewModel.IsEditingRegionPoints)
        {
            var pointBeingEdited = editorViewModel.GetClickedRegionPoint(click.X, click.Y)
                                  ?? editorViewModel.InsertRegionPointAt(click.X, click.Y);

            if (pointBeingEdited is { } target)
            {
                editorViewModel.SelectedRegionPoint = target;

                var (page, index) = target;
                var point = editorViewModel.RegionPageOutline[page][index];

                _draggedPoint = target;
                // Example: a point at (50, 40) clicked at (52, 43) gives an offset of (-2, -3), so
                // the point doesn't jump to the pointer on the first move.
                _draggedPointOffset = new Point(point.X, point.Y) - click;
                _mode = InteractionMode.DraggingPoint;
                if (AssociatedObject is Canvas c) c.Cursor = CanvasLine.DragCursor;

                return LassoPress.Drag;
            }

            if (editorViewModel.IsInsideLassoRegion(click.X, click.Y))
            {
                // if we double-click inside the lasso, just exit edit mode
                if (clickCount == 2) editorViewModel.IsEditingRegionPoints = false;
                else editorViewModel.SelectedRegionPoint = null;

                return LassoPress.OnIt;
            }

            // A click outside the lasso while editing leaves edit mode and then, returned as
            // Outside, starts a new region.
            editorViewModel.IsEditingRegionPoints = false;

            return LassoPress.Outside;
        }

        // Outside edit mode, a double-click inside the lasso enters point editing, while a single
        // press starts moving the whole lasso from _previous.
        if (!editorViewModel.IsInsideLassoRegion(click.X, click.Y)) return LassoPress.Outside;

        if (clickCount == 2)
        {
            editorViewModel.IsEditingRegionPoints = true;
            return LassoPress.OnIt;
        }

        _previous = click;
        _mode = InteractionMode.Moving;

        return LassoPress.Drag;
    }

    /// <summary>
    /// Begins the drag of a new region: a rubber-band selection, or the first points of a lasso.
    /// The first move decides between a click and a drag, so a plain click doesn't create a region.
    /// </summary>
    private void BeginNewRegion()
    {
        if (_editorViewModel is null) return;

        if (_editorViewModel.IsLassoRegionSelectMode)
        {
            // start drawing a new lasso and replace the existing one
            _replacedRegion = _editorViewModel.SaveRegion();
            // The old region is cleared at once, so only the saved copy can bring it back if the
            // drawn path is rejected on release.
            _editorViewModel.ClearRegion();
            _lassoPath.Clear();
            _lassoPath.Add(_start);
            ShowLassoPath();
            _mode = InteractionMode.Lassoing;
        }
        else
        {
            // The rectangle starts at the press point; the Selecting branch of the same
            // PointerMoved call then gives it its size.
            _editorViewModel.ClearRegion();
            _editorViewModel.SelectedRegionLeft = _start.X;
            _editorViewModel.SelectedRegionTop = _start.Y;
            _mode = InteractionMode.Selecting;
        }
    }

    private void Canvas_PointerHovered(object? sender, PointerEventArgs e)
    {
        // With no gesture active, this only sets the cursor: over an editable point it is oriented
        // from the neighbouring points, inside a lasso not being edited it is the move cursor, and
        // otherwise it is a crosshair.
        if (_mode != InteractionMode.None
         || AssociatedObject is not Canvas canvas
         || canvas.FindAncestorOfType<EditorView>()?.DataContext is not EditorViewModel editorViewModel) return;

        var point = e.GetPosition(canvas);

        if (editorViewModel.IsEditingRegionPoints)
        {
            if (editorViewModel.GetClickedRegionPoint(point.X, point.Y) is { } target)
            {
                var (page, index) = target;
                var outline = editorViewModel.RegionPageOutline[page];
                // Neighbours wrap around because the outline is a closed loop: for index 0 in a
                // five-point outline, previous is index 4 and next is index 1.
                var previous = outline[(index - 1 + outline.Count) % outline.Count];
                var next = outline[(index + 1) % outline.Count];

                canvas.Cursor = CanvasLine.AlongCursor(default(Point), CanvasFreeform.Across(new Point(previous.X, previous.Y), new Point(next.X, next.Y)));
                return;
            }
        }

        var alongLasso = editorViewModel is
        {
            IsLassoRegion: true, IsEditingRegionPoints: false
        } && editorViewModel.IsInsideLassoRegion(point.X, point.Y);
        // Each cursor is created on first use and reused for later hovers.
        canvas.Cursor = alongLasso
            ? _moveCursor ??= new Cursor(StandardCursorType.SizeAll)
            : _crossCursor ??= new Cursor(StandardCursorType.Cross);
    }

    /// <summary>
    /// Draws the lasso so far as a line.
    /// </summary>
    private void ShowLassoPath()
    {
        // The Polyline named LassoPath is looked up among the canvas children on every call, and
        // nothing is drawn when there is none. Points receives a new copy of the list, so each
        // later addition needs another call.
        var path = _canvas?.Children.OfType<Polyline>()
                          .FirstOrDefault(polyline => polyline.Name == "LassoPath");
        if (path is not null) path.Points = [.._lassoPath];
    }

    /// <summary>
    /// Dispatches on _mode. Pending may first switch to Lassoing or Selecting, so the same move is
    /// also handled by the new mode's branch.
    /// </summary>
    private void Canvas_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (_editorViewModel is null || _canvas is null) return;

        var point = e.GetPosition(_canvas);

        if (_mode == InteractionMode.Pending)
        {
            // The 4-unit deadzone is measured from the top-level start position.
            if (Point.Distance(e.GetPosition(TopLevel.GetTopLevel(_canvas)), _startOnScreen) < 4d) return;

            BeginNewRegion();
        }

        if (_mode == InteractionMode.Lassoing)
        {
            // Points less than half a unit from the last one are skipped, so tiny pointer jitter
            // doesn't fill the path with near-duplicates.
            if (Point.Distance(point, _lassoPath[^1]) < 0.5) return;

            _lassoPath.Add(point);
            ShowLassoPath();
            return;
        }

        if (_mode == InteractionMode.Moving)
        {
            // Moves by the change since the last event, not since the press, so _previous must be
            // updated on every move.
            _editorViewModel.MoveRegionBy(point.X - _previous.X, point.Y - _previous.Y);
            _previous = point;
        }

        if (_mode == InteractionMode.DraggingPoint
            && _draggedPoint is ({ } page, { } pointIndex))
        {
            // the grabbed point stays under the pointer
            var target = point + _draggedPointOffset;
            _editorViewModel.MoveRegionPoint(page, pointIndex, target.X, target.Y);
        }

        if (_mode == InteractionMode.Selecting)
        {
            // Min and Abs let dragging up or left still give a positive size: start (100, 80) and
            // pointer (60, 120) give x 60, y 80, width 40, height 40.
            var x = Math.Min(_start.X, point.X);
            var y = Math.Min(_start.Y, point.Y);
            var width = Math.Abs(point.X - _start.X);
            var height = Math.Abs(point.Y - _start.Y);

            ApplyBounds(x, y, width, height);
            return;
        }

        if (_mode == InteractionMode.Resizing)
        {
            var left = _startLeft;
            var top = _startTop;
            var width = _startWidth;
            var height = _startHeight;
            var right = left + width;
            var bottom = top + height;

            // Removing the grab offset turns the pointer position into the place where the dragged
            // corner belongs.
            var dragX = point.X - _grabDX;
            var dragY = point.Y - _grabDY;

            // the opposite corner stays anchored while dragging the handle
            switch (_activeHandle)
            {
                // Moving edges are kept at least 4 units from the anchored ones, so the region
                // can't flip. Example: region (100, 50, 80, 60) has right 180, so dragX 200 gives
                // left 176 and width 4.
                case ResizeHandle.TopLeft:
                    left = Math.Min(dragX, right - 4d);
                    top = Math.Min(dragY, bottom - 4d);
                    width = right - left;
                    height = bottom - top;
                    break;
                case ResizeHandle.TopRight:
                    top = Math.Min(dragY, bottom - 4d);
                    width = Math.Max(dragX, left + 4d) - left;
                    height = bottom - top;
                    break;
                case ResizeHandle.BottomRight:
                    width = Math.Max(dragX - left, 4d);
                    height = Math.Max(dragY - top, 4d);
                    break;
                case ResizeHandle.BottomLeft:
                    left = Math.Min(dragX, right - 4d);
                    var bottom2 = Math.Max(dragY, top + 4d);
                    width = right - left;
                    height = bottom2 - top;
                    break;
            }

            // ApplyBounds then enforces the minimum size and the page limits.
            ApplyBounds(left, top, width, height);
        }
    }

    /// <summary>
    /// Release ends the gesture in every mode: it frees the canvas capture, detaches the move and
    /// release handlers and resets all per-gesture state.
    /// </summary>
    private void Canvas_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_canvas is null) return;

        if (_capturedTo is not null && e.Pointer.Captured == _capturedTo) e.Pointer.Capture(null);

        DetachMoveRelease();

        if (_mode == InteractionMode.Lassoing && _editorViewModel is not null)
        {
            // The path is offered to the view model as LinePoints; if it is rejected, the region
            // replaced in BeginNewRegion is restored. The LassoPath line is emptied either way.
            if (!_editorViewModel.SelectLassoRegion([.. _lassoPath.Select(point => new LinePoint(point.X, point.Y))]))
            {
                if (_replacedRegion is not null) _editorViewModel.RestoreRegion(_replacedRegion);
            }

            _lassoPath.Clear();
            ShowLassoPath();
        }

        _replacedRegion = null;
        _draggedPoint = null;
        _mode = InteractionMode.None;
        _activeHandle = ResizeHandle.None;
        _capturedTo = null;
    }

    /// <summary>
    /// Each qualifying press attaches once and each release detaches, so handlers don't pile up
    /// across gestures.
    /// </summary>
    private void AttachMoveRelease()
    {
        if (_canvas is null) return;

        _canvas.PointerMoved += Canvas_PointerMoved;
        _canvas.PointerReleased += Canvas_PointerReleased;
    }

    private void DetachMoveRelease()
    {
        if (_canvas is null) return;

        _canvas.PointerMoved -= Canvas_PointerMoved;
        _canvas.PointerReleased -= Canvas_PointerReleased;
    }

    /// <summary>
    /// The press source may be the handle Grid itself or a Path inside it, in which case the
    /// nearest Grid ancestor is used; a Grid without a name matches no handle.
    /// </summary>
    private bool TryGetResizeHandleType(object? sender, out ResizeHandle selectionHandleType)
    {
        selectionHandleType = ResizeHandle.None;
        if (sender is Grid grid)
        {
            if (_handleTypeLookup.TryGetValue(grid.Name ?? "", out selectionHandleType))
            {
                return true;
            }
        }
        else if (sender is Avalonia.Controls.Shapes.Path path
         && path.FindAncestorOfType<Grid>() is { } grid2)
        {
            if (_handleTypeLookup.TryGetValue(grid2.Name ?? "", out selectionHandleType))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Applies a minimum size of 4, then trims the rectangle to the canvas bounds, taken as the
    /// page. Example on a 500-wide canvas: left -10 with width 50 becomes left 0 with width 40, and
    /// left 480 with width 50 keeps left 480 with width 20.
    /// </summary>
    private void ApplyBounds(double left, double top, double width, double height)
    {
        if (_editorViewModel is null || _canvas is null) return;

        width = Math.Max(width, 4d);
        height = Math.Max(height, 4d);

        // keep the region on the page
        var pageWidth = Math.Max(0, _canvas.Bounds.Width);
        var pageHeight = Math.Max(0, _canvas.Bounds.Height);

        if (left < 0)
        {
            width += left;
            left = 0;
        }

        if (top < 0)
        {
            height += top;
            top = 0;
        }

        if (left + width > pageWidth) width = Math.Max(0, pageWidth - left);
        if (top + height > pageHeight) height = Math.Max(0, pageHeight - top);

        _editorViewModel.SelectedRegionLeft = left;
        _editorViewModel.SelectedRegionTop = top;
        _editorViewModel.SelectedRegionWidth = width;
        _editorViewModel.SelectedRegionHeight = height;
    }

    /// <summary>
    /// Maps handle Grid names to the corner each one resizes; a Grid with any other name counts as
    /// no handle.
    /// </summary>
    public CanvasRegionSelectBehavior()
    {
        _handleTypeLookup = new Dictionary<string, ResizeHandle>
        {
            { "TopLeftResizeHandle", ResizeHandle.TopLeft },
            { "TopRightResizeHandle", ResizeHandle.TopRight },
            { "BottomRightResizeHandle", ResizeHandle.BottomRight },
            { "BottomLeftResizeHandle", ResizeHandle.BottomLeft }
        };
    }
}
