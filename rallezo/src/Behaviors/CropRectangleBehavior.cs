/*
 * Drives a crop-box resize drag. A tunnelling press on the attached crop border is hit-tested
 * against eight handle circles of radius 40, each centred on a corner or side midpoint of the view
 * model's box. On a hit, the behavior snapshots the box and the press point, subscribes to move,
 * release and capture-lost on the ancestor Canvas, and captures the pointer there. Each move
 * passes the total offset since the press to ResizedBox and writes the result back to the view
 * model. EndDrag removes the subscriptions, the capture and the per-drag state; it runs before
 * every new press and on detach.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using rallezo.ViewModels;
using rallezo.ViewModels.Editor;
using rallezo.Views;

namespace rallezo.Behaviors;

public partial class CropRectangleBehavior : Behavior<Control>
{
    /// <summary>
    /// Smallest width and height a resize leaves the box, unless it started smaller.
    /// </summary>
    private const double MinimumSize = 20;

    private Canvas? _canvas;

    private CroppingViewModel? _croppingViewModel;

    /// <summary>
    /// Handle picked on the last press that hit one; move handling does nothing while it is null.
    /// </summary>
    private SelectionHandleType? _handleType;

    /// <summary>
    /// Canvas position of the press, and the box as it was then; each move resizes from these.
    /// </summary>
    private Point _pressedAt;
    private (double X, double Y, double Width, double Height) _start;

    /// <summary>
    /// The pointer that started the drag; events from other pointers are ignored.
    /// </summary>
    private IPointer? _pointer;

    /// <summary>
    /// Subscribes in the tunnel phase so the behavior sees a press before the border's children do;
    /// presses that are already handled are ignored.
    /// </summary>
    protected override void OnAttachedToVisualTree()
    {
        if (AssociatedObject is null)
        {
            return;
        }
        
        AssociatedObject.AddHandler(
            InputElement.PointerPressedEvent,
            CropBorder_PointerPressed,
            RoutingStrategies.Tunnel,
            handledEventsToo: false);
    }

    protected override void OnDetachedFromVisualTree()
    {
        // Ends any drag in progress so no Canvas keeps handlers pointing at a detached behavior.
        EndDrag();
        
        if (AssociatedObject is null)
        {
            return;
        }
        
        AssociatedObject.RemoveHandler(
            InputElement.PointerPressedEvent,
            CropBorder_PointerPressed);
    }

    private void CropBorder_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Drags start only when the attached control is a CropBorder under a Canvas; positions are
        // measured in that Canvas's coordinates, the same space as the view model's X and Y.
        var selectionBox = AssociatedObject is rallezo.Controls.CropBorder
            ? AssociatedObject.FindAncestorOfType<Canvas>()
            : null;
        var croppingView = AssociatedObject?.FindAncestorOfType<CroppingView>();
        var pageViewModel = croppingView?.DataContext as CroppingViewModel;

        if (selectionBox is null || pageViewModel is null)
        {
            return;
        }

        // Clears any previous drag before new state is stored, so a second press never leaves
        // duplicate handlers on the canvas.
        EndDrag();

        // Must be set before the hit tests, because they read the box from this view model and
        // return false without it.
        _croppingViewModel = pageViewModel;
        var selectionBoxPoint = e.GetPosition(selectionBox);
        if (!IsClickInsideBounds(selectionBoxPoint.X, selectionBoxPoint.Y))
        {
            return;
        }

        // A press inside the box but away from every handle is marked handled so nothing beneath
        // reacts, yet it starts no resize.
        if (!IsClickInsideSelectionHandle(
                    selectionBoxPoint.X,
                    selectionBoxPoint.Y))
        {
            e.Handled = true;
            return;
        }

        _handleType = GetClickedSelectionHandleType(
                    selectionBoxPoint.X,
                    selectionBoxPoint.Y);

        _canvas = selectionBox;
        _pressedAt = selectionBoxPoint;
        // Snapshot of the box at press time; every move resizes from this snapshot, not from the
        // current values.
        _start = (
            pageViewModel.X,
            pageViewModel.Y,
            pageViewModel.Width,
            pageViewModel.Height);
        _pointer = e.Pointer;

        _canvas.PointerMoved += Canvas_PointerMoved;
        _canvas.PointerReleased += Canvas_PointerReleased;
        _canvas.PointerCaptureLost += Canvas_PointerCaptureLost;
        // Capturing on the canvas keeps move and release events arriving after the pointer leaves
        // the border.
        e.Pointer.Capture(_canvas);
        e.Handled = true;
    }

    private void Canvas_PointerMoved(object? sender, PointerEventArgs e)
    {
        // Only the pointer that started the drag may move it, so a second touch is ignored.
        if (!ReferenceEquals(e.Pointer, _pointer))
        {
            return;
        }

        ResizeCropBox(e);
    }

    private void ResizeCropBox(PointerEventArgs e)
    {
        if (AssociatedObject is null)
        {
            return;
        }

        if (_croppingViewModel is null ||
            _handleType is not { } handleType)
        {
            return;
        }

        // The offset is the total since the press, not since the last move, so error from one step
        // never accumulates.
        var currentPointPosition = e.GetPosition(_canvas);
        var (x, y, width, height) = ResizedBox(
            _start,
            currentPointPosition - _pressedAt,
            handleType,
            _croppingViewModel.ImageWidth,
            _croppingViewModel.ImageHeight);

        _croppingViewModel.X = x;
        _croppingViewModel.Y = y;
        _croppingViewModel.Width = width;
        _croppingViewModel.Height = height;
    }

    /// <summary>
    /// Example: start (10, 10, 100, 80) on a 200×150 page, BottomRight moved by (150, 20). Right
    /// becomes 260 and bottom becomes 110. The page clamp then cuts right to 200, giving (10, 10,
    /// 190, 100).
    /// </summary>
    public static (double X, double Y, double Width, double Height) ResizedBox(
        (double X, double Y, double Width, double Height) start,
        Point moved,
        SelectionHandleType handleType,
        double pageWidth,
        double pageHeight)
    {
        // Keep the opposite edges stationary while resizing so handle behaviors remain predictable.
        var left = start.X;
        var right = start.X + start.Width;
        var top = start.Y;
        var bottom = start.Y + start.Height;

        // Each handle maps to the edges it drags; an unknown value moves no edge and returns the
        // start box clamped to the page.
        var (movesLeftEdge, movesTopEdge, movesRightEdge, movesBottomEdge) = handleType switch
        {
            SelectionHandleType.TopLeft => (true, true, false, false),
            SelectionHandleType.TopSide => (false, true, false, false),
            SelectionHandleType.TopRight => (false, true, true, false),
            SelectionHandleType.RightSide => (false, false, true, false),
            SelectionHandleType.BottomRight => (false, false, true, true),
            SelectionHandleType.BottomSide => (false, false, false, true),
            SelectionHandleType.BottomLeft => (true, false, false, true),
            SelectionHandleType.LeftSide => (true, false, false, false),
            _ => (false, false, false, false),
        };

        // Clamp the base size first so the anchored edge can be recalculated without crossing the opposite side.
        var minimumWidth = Math.Clamp(start.Width, 0, MinimumSize);
        var minimumHeight = Math.Clamp(start.Height, 0, MinimumSize);

        // A left drag stops at right minus minimumWidth, and a right drag stops at left plus it.
        // Because the minimum is capped at the start size, a box already smaller than MinimumSize
        // is never forced larger, only kept from shrinking.
        if (movesLeftEdge)
        {
            left = Math.Min(start.X + moved.X, right - minimumWidth);
        }

        if (movesRightEdge)
        {
            right = Math.Max(right + moved.X, left + minimumWidth);
        }

        if (movesTopEdge)
        {
            top = Math.Min(start.Y + moved.Y, bottom - minimumHeight);
        }

        if (movesBottomEdge)
        {
            bottom = Math.Max(bottom + moved.Y, top + minimumHeight);
        }

        // Re-clamp after movement so the selection never leaves the underlying document bounds.
        left = Math.Clamp(left, 0, Math.Max(0, pageWidth));
        // Using left as the lower bound keeps the width non-negative. Near a page edge the clamp
        // can still cut the box below the minimum: left 195 with right 215 on a 200-wide page
        // gives width 5.
        right = Math.Clamp(right, left, Math.Max(left, pageWidth));
        top = Math.Clamp(top, 0, Math.Max(0, pageHeight));
        bottom = Math.Clamp(bottom, top, Math.Max(top, pageHeight));

        return (left, top, right - left, bottom - top);
    }

    private void Canvas_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!ReferenceEquals(e.Pointer, _pointer))
        {
            return;
        }
        EndDrag();
    }

    private void Canvas_PointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // Losing capture to anything else ends the drag the same way a release does.
        if (!ReferenceEquals(e.Pointer, _pointer))
        {
            return;
        }
        EndDrag();
    }

    private void EndDrag()
    {
        // The local copy lets handlers come off the canvas they were added to after the field is
        // cleared.
        var canvas = _canvas;
        if (canvas is null)
        {
            return;
        }

        // Handlers are removed before capture is released, so the capture-lost event raised by
        // that release no longer reaches this behavior.
        canvas.PointerMoved -= Canvas_PointerMoved;
        canvas.PointerReleased -= Canvas_PointerReleased;
        canvas.PointerCaptureLost -= Canvas_PointerCaptureLost;

        _canvas = null;

        var pointer = _pointer;

        _pointer = null;
        _croppingViewModel = null;
        _handleType = null;

        // Capture is released only if this canvas still holds it, leaving any capture taken
        // elsewhere untouched.
        if (ReferenceEquals(pointer?.Captured, canvas))
        {
            pointer!.Capture(null);
        }
    }

    /// <summary>
    /// Handles are checked first because their circles reach 40 units outside the box, so a press
    /// just beyond a corner still counts. The box edges themselves are inclusive.
    /// </summary>
    public bool IsClickInsideBounds(double clickX, double clickY)
    {
        if (_croppingViewModel is null) return false;

        if (IsClickInsideSelectionHandle(clickX, clickY))
        {
            return true;
        }

        var itemX = _croppingViewModel.X;
        var itemY = _croppingViewModel.Y;
        var itemWidth = _croppingViewModel.Width;
        var itemHeight = _croppingViewModel.Height;

        if (clickX < itemX) return false;
        if (clickY < itemY) return false;
        if (clickX > itemX + itemWidth) return false;
        if (clickY > itemY + itemHeight) return false;

        return true;
    }

    public SelectionHandleType GetClickedSelectionHandleType(double clickX, double clickY)
    {
        // Several handles match when the box is small. On a box 30 wide, a click at the top centre
        // lies within 40 of all three top handles. The nearest centre by squared distance wins,
        // and ties go to the first in enum order.
        var clickableHandles = Enum
            .GetValues(typeof(SelectionHandleType))
            .Cast<SelectionHandleType>()
            .Where(ht => IsClickInsideSelectionHandle(clickX, clickY, ht))
            .ToList();

        if (clickableHandles.Count > 0)
        {
            return clickableHandles.MinBy(ht =>
            {
                var (handleCentreX, handleCentreY) = HandleCentre(ht);

                return ((handleCentreX - clickX) * (handleCentreX - clickX)) +
                       ((handleCentreY - clickY) * (handleCentreY - clickY));
            });
        }
        
        // Reached only when no handle is in range; the press handler calls this only after a
        // handle hit.
        return SelectionHandleType.TopLeft;
    }

    public bool IsClickInsideSelectionHandle(double clickX, double clickY)
    {
        foreach (var handleType in Enum.GetValues(typeof(SelectionHandleType)).Cast<SelectionHandleType>())
        {
            if (IsClickInsideSelectionHandle(clickX, clickY, handleType))
            {
                return true;
            }
        }

        return false;
    }

    public bool IsClickInsideSelectionHandle(double clickX, double clickY, SelectionHandleType handleType)
    {
        if (_croppingViewModel is null) return false;
        var (handleCentreX, handleCentreY) = HandleCentre(handleType);
        
        // Passes the centre before the click, but only the squared distance is compared, so the
        // order does not change the result.
        return IsClickInsideSelectionHandle(
            handleCentreX,
            handleCentreY,
            clickX,
            clickY);
    }

    private (double, double) HandleCentre(SelectionHandleType handleType)
    {
        if (_croppingViewModel is null)
        {
            // Without a view model every centre is the origin; the public callers check for this
            // case first and return false.
            return (0, 0);
        }

        var handleCentreX = handleType switch
        {
            SelectionHandleType.TopLeft => _croppingViewModel.X,
            SelectionHandleType.TopSide => _croppingViewModel.X + (_croppingViewModel.Width / 2),
            SelectionHandleType.TopRight => _croppingViewModel.X + _croppingViewModel.Width,
            SelectionHandleType.RightSide => _croppingViewModel.X + _croppingViewModel.Width,
            SelectionHandleType.BottomRight => _croppingViewModel.X + _croppingViewModel.Width,
            SelectionHandleType.BottomSide => _croppingViewModel.X + (_croppingViewModel.Width / 2),
            SelectionHandleType.BottomLeft => _croppingViewModel.X,
            SelectionHandleType.LeftSide => _croppingViewModel.X,
            _ => _croppingViewModel.X
        };

        var handleCentreY = handleType switch
        {
            SelectionHandleType.TopLeft => _croppingViewModel.Y,
            SelectionHandleType.TopSide => _croppingViewModel.Y,
            SelectionHandleType.TopRight => _croppingViewModel.Y,
            SelectionHandleType.RightSide => _croppingViewModel.Y + (_croppingViewModel.Height / 2),
            SelectionHandleType.BottomRight => _croppingViewModel.Y + _croppingViewModel.Height,
            SelectionHandleType.BottomSide => _croppingViewModel.Y + _croppingViewModel.Height,
            SelectionHandleType.BottomLeft => _croppingViewModel.Y + _croppingViewModel.Height,
            SelectionHandleType.LeftSide => _croppingViewModel.Y + (_croppingViewModel.Height / 2),
            _ => _croppingViewModel.Y
        };
        
        return (handleCentreX, handleCentreY);
    }

    public bool IsClickInsideSelectionHandle(
        double clickX,
        double clickY,
        double handleCenterX,
        double handleCenterY)
    {
        // Each handle is a circle of radius 40 around its centre, boundary included; comparing
        // squared distances avoids a square root.
        var CORNER_SIZE = 40;
        var dx = handleCenterX - clickX;
        var dy = handleCenterY - clickY;

        return dx * dx + dy * dy <= CORNER_SIZE * CORNER_SIZE;
    }
}
