/*
 * Lets the pointer draw a new rectangular region on a canvas, or resize the current one by a
 * corner handle, and writes the result into the editor view model's SelectedRegion left, top,
 * width and height. A left press picks the mode and caches the canvas, view and view model. It
 * then attaches move and release handlers to the canvas and captures the pointer, so those
 * handlers keep firing while the pointer is off the control. Each move builds a candidate
 * rectangle and passes it through ApplyBounds, which enforces the minimum size and the canvas
 * edges. Release detaches the handlers and resets the mode, and while space is held a press is
 * ignored.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using rallezo.Domain.Entities;
using rallezo.ViewModels.Editor;
using rallezo.Views.Editor;
using System;
using System.Collections.Generic;

namespace rallezo.Behaviors;

/// <summary>
/// Behavior for selecting and resizing regions on a canvas
/// </summary>
public class CanvasRegionSelectBehavior : Behavior<Control>
{

    #region Declarations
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

    /// <summary>
    /// Enumeration for interaction modes
    /// </summary>
    private enum InteractionMode
    {
        None,
        Selecting,
        Resizing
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
    /// Set by a press, read by every move and reset to None on release; it chooses between drawing
    /// a new rectangle and resizing the existing one.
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
    /// <summary>
    /// Smallest width and height, in canvas units, for both drawn and resized regions; ApplyBounds
    /// raises smaller sizes to it before clamping to the edges.
    /// </summary>
    private const double MinSize = 4.0;

    /// <summary>
    /// Maps a handle Grid's Name to its corner; a Grid whose Name is absent or not listed here is
    /// not treated as a resize handle.
    /// </summary>
    private Dictionary<string, ResizeHandle> _handleTypeLookup = new Dictionary<string, ResizeHandle>
    {
        { "TopLeftResizeHandle", ResizeHandle.TopLeft },
        { "TopRightResizeHandle", ResizeHandle.TopRight },
        { "BottomRightResizeHandle", ResizeHandle.BottomRight },
        { "BottomLeftResizeHandle", ResizeHandle.BottomLeft }
    };

    /// <summary>
    /// Attach the behavior to the associated object
    /// </summary>
    protected override void OnAttachedToVisualTree()
    {
        // Making the control focusable lets it receive the key events that track the space key.
        if (AssociatedObject is { } inputElement)
        {
            inputElement.Focusable = true;
        }
        AssociatedObject?.AddHandler(InputElement.PointerPressedEvent, Canvas_PointerPressed, RoutingStrategies.Bubble);
        // Key handlers use tunnelling, so the canvas records the space state before descendants
        // can handle the key.
        AssociatedObject?.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        AssociatedObject?.AddHandler(InputElement.KeyUpEvent, OnKeyUp, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Detach the behavior from the associated object
    /// </summary>
    protected override void OnDetachedFromVisualTree()
    {
        if (AssociatedObject == null) return;
        AssociatedObject.RemoveHandler(InputElement.PointerPressedEvent, Canvas_PointerPressed);
        AssociatedObject.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
        AssociatedObject.RemoveHandler(InputElement.KeyUpEvent, OnKeyUp);
        // Unhooks move and release in case the behavior is removed in the middle of a drag.
        DetachMoveRelease();
    }

    /// <summary>
    /// True while space is down; a left press is then ignored, so the canvas neither selects nor
    /// resizes.
    /// </summary>
    private bool _spaceHeld = false;
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space) _spaceHeld = true;
    }

    private void OnKeyUp(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space) _spaceHeld = false;
    }

    private void Canvas_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Works only on a Canvas whose ancestor EditorView has an EditorViewModel as DataContext;
        // otherwise the press passes through untouched.
        if (AssociatedObject is not Canvas canvas) return;
        var view = canvas.FindAncestorOfType<EditorView>();
        if (view?.DataContext is not EditorViewModel vm) return;
        var props = e.GetCurrentPoint(canvas).Properties;
        // If spacebar down then we are in panning mode
        if (!props.IsLeftButtonPressed || _spaceHeld) return;

        _canvas = canvas;
        _editorView = view;
        _editorViewModel = vm;

        var pos = e.GetPosition(canvas);

        // Resizing is checked first: a press on a handle while the adorner is visible resizes even
        // outside Selection mode and never starts a new region.
        if (vm.IsRegionSelectionAdornerVisible && TryGetResizeHandleType(e.Source, out var handle))
        {
            _mode = InteractionMode.Resizing;
            _activeHandle = handle;
            _startLeft = vm.SelectedRegionLeft;
            _startTop = vm.SelectedRegionTop;
            _startWidth = vm.SelectedRegionWidth;
            _startHeight = vm.SelectedRegionHeight;
            // The grab offset is the distance from the pointer to the corner being dragged, so
            // that corner follows the pointer without jumping; for example, left 10, top 10, width
            // 100, height 50 gives right 110 and bottom 60, and pressing BottomRight at (108, 59)
            // stores offset (-2, -1).
            var right = _startLeft + _startWidth;
            var bottom = _startTop + _startHeight;
            switch (_activeHandle)
            {
                case ResizeHandle.TopLeft:
                    _grabDX = pos.X - _startLeft;
                    _grabDY = pos.Y - _startTop;
                    break;
                case ResizeHandle.TopRight:
                    _grabDX = pos.X - right;
                    _grabDY = pos.Y - _startTop;
                    break;
                case ResizeHandle.BottomRight:
                    _grabDX = pos.X - right;
                    _grabDY = pos.Y - bottom;
                    break;
                case ResizeHandle.BottomLeft:
                    _grabDX = pos.X - _startLeft;
                    _grabDY = pos.Y - bottom;
                    break;
            }
            AttachMoveRelease();
            _capturedTo = canvas;
            // Capturing to the canvas keeps move and release events arriving while the pointer is
            // outside it, and Handled stops the press from going further.
            e.Pointer.Capture(_capturedTo);
            e.Handled = true;
            return;
        }

        // New regions are drawn only in Selection mode; in any other mode the press is left
        // unhandled.
        if (vm.SelectionMode != rallezo.Domain.Entities.SelectionMode.Selection) return;

        // The old region collapses to a zero-size box at the press point, and the first move then
        // replaces it through ApplyBounds.
        vm.SelectedRegionWidth = 0;
        vm.SelectedRegionHeight = 0;
        vm.SelectedRegionLeft = pos.X;
        vm.SelectedRegionTop = pos.Y;

        _start = pos;
        _mode = InteractionMode.Selecting;
        _activeHandle = ResizeHandle.None;
        AttachMoveRelease();
        _capturedTo = canvas;
        e.Pointer.Capture(_capturedTo);
        e.Handled = true;
    }
    private void Canvas_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (_editorViewModel == null || _canvas == null) return;

        var pos = e.GetPosition(_canvas);

        if (_mode == InteractionMode.Selecting)
        {
            // Min and Abs let the drag go in any direction from the anchor; for example, anchor
            // (50, 50) and pointer (20, 80) give left 20, top 50, width 30, height 30.
            var left = Math.Min(_start.X, pos.X);
            var top = Math.Min(_start.Y, pos.Y);
            var width = Math.Abs(pos.X - _start.X);
            var height = Math.Abs(pos.Y - _start.Y);

            ApplyBounds(left, top, width, height);
        }
        else if (_mode == InteractionMode.Resizing)
        {
            double left = _startLeft, top = _startTop, width = _startWidth, height = _startHeight;
            var right = left + width;
            var bottom = top + height;

            // Expected top-left/bottom-right corners implied by the dragged handle (cursor minus grab offset)
            double cleft = pos.X - _grabDX;
            double ctop = pos.Y - _grabDY;

            // cleft and ctop hold the dragged corner's position, which for a right or bottom
            // handle is a right or bottom edge. Each case moves only its corner's edges and keeps
            // them at least MinSize from the fixed opposite edges; for example, with left 10,
            // right 110, TopLeft dragged to cleft 200 gives left 106 and width 4.
            switch (_activeHandle)
            {
                case ResizeHandle.TopLeft:
                    left = Math.Min(cleft, right - MinSize);
                    top = Math.Min(ctop, bottom - MinSize);
                    width = right - left;
                    height = bottom - top;
                    break;
                case ResizeHandle.TopRight:
                    top = Math.Min(ctop, bottom - MinSize);
                    var rightEdge = Math.Max(cleft, left + MinSize);
                    width = rightEdge - left;
                    height = bottom - top;
                    break;
                case ResizeHandle.BottomRight:
                    // Bottom-right keeps left and top fixed, so only width and height change.
                    width = Math.Max(cleft - left, MinSize);
                    height = Math.Max(ctop - top, MinSize);
                    break;
                case ResizeHandle.BottomLeft:
                    left = Math.Min(cleft, right - MinSize);
                    var bottomEdge = Math.Max(ctop, top + MinSize);
                    width = right - left;
                    height = bottomEdge - top;
                    break;
            }

            ApplyBounds(left, top, width, height);
        }
    }
    private void Canvas_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // If no press was accepted there is nothing to end.
        if (_canvas == null) return;

        // Capture is released only while it still belongs to the canvas, so a capture taken
        // elsewhere is left alone.
        if (_capturedTo != null && e.Pointer.Captured == _capturedTo)
        {
            e.Pointer.Capture(null);
        }

        DetachMoveRelease();
        _mode = InteractionMode.None;
        _activeHandle = ResizeHandle.None;
        _capturedTo = null;
    }

    /// <summary>
    /// Subscribed on each press and removed on release, so moves over the canvas do nothing between
    /// drags.
    /// </summary>
    private void AttachMoveRelease()
    {
        if (_canvas == null) return;
        _canvas.PointerMoved += Canvas_PointerMoved;
        _canvas.PointerReleased += Canvas_PointerReleased;
    }

    private void DetachMoveRelease()
    {
        if (_canvas == null) return;
        _canvas.PointerMoved -= Canvas_PointerMoved;
        _canvas.PointerReleased -= Canvas_PointerReleased;
    }

    /// <summary>
    /// Accepts either the handle Grid itself or a Path inside it, taking the Path's nearest Grid
    /// ancestor, and then looks up that Grid's Name.
    /// </summary>
    private bool TryGetResizeHandleType(object? sender, out ResizeHandle selectionHandleType)
    {
        selectionHandleType = ResizeHandle.None;
        var value = sender as Grid;
        if (value == null)
        {
            var svgPath = sender as Path;
            if (svgPath == null) return false;
            value = svgPath.FindAncestorOfType<Grid>();
            if (value == null) return false;
        }
        if (_handleTypeLookup.TryGetValue(value.Name ?? "", out var handleType))
        {
            selectionHandleType = handleType;
            return true;
        }
        return false;
    }

    // Grab offset from the dragged handle to the region edge(s)/corner(s)
    private double _grabDX, _grabDY;

    // Hard-clamp exact backstop: off-canvas drags can never exceed the visible region outline
    private void ApplyBounds(double left, double top, double width, double height)
    {
        if (_editorViewModel == null || _canvas == null) return;

        // Sizes are first raised to MinSize. A left or top edge below zero is then moved to zero
        // and the overhang is taken off the size, and a right or bottom edge past the canvas is
        // cut back; for example, on a canvas 100 wide, left -10 with width 50 gives left 0, width
        // 40, and left 80 with width 40 gives width 20.
        width = Math.Max(width, MinSize);
        height = Math.Max(height, MinSize);

        // Bounds gives the canvas's laid-out size, and Max keeps each limit non-negative.
        var canvasWidth = Math.Max(0, _canvas.Bounds.Width);
        var canvasHeight = Math.Max(0, _canvas.Bounds.Height);

        // Start from the top-left when out-of-bounds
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

        // Clamp right/bottom inside the edge
        if (left + width > canvasWidth)
        {
            width = Math.Max(0, canvasWidth - left);
        }
        if (top + height > canvasHeight)
        {
            height = Math.Max(0, canvasHeight - top);
        }

        // All four values are written on every move, so view model bindings always see the clamped
        // region.
        _editorViewModel.SelectedRegionLeft = left;
        _editorViewModel.SelectedRegionTop = top;
        _editorViewModel.SelectedRegionWidth = width;
        _editorViewModel.SelectedRegionHeight = height;
    }
    #endregion
}
