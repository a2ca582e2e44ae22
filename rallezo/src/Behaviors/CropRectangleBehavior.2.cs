/*
 * Lets the user resize a crop rectangle held in a CroppingViewModel by dragging one of eight
 * handles at its corners and side midpoints. A tunnelling pointer press on the attached CropBorder
 * finds the enclosing Canvas, CroppingView and view model, stores them in fields, picks the handle
 * under the pointer and subscribes to the canvas's move and release events. Each move applies the
 * pointer delta since the previous event to the edges that handle controls, then clamps the
 * rectangle to the image. Release unsubscribes and clears the stored context.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using rallezo.Controls;
using rallezo.ViewModels;
using rallezo.ViewModels.Editor;
using rallezo.Views;

namespace rallezo.Behaviors;

public class CropRectangleBehavior : Behavior<Control>
{
    private CropBorder? _cropBorder;

    private Canvas? _canvas;

    private CroppingView? _croppingView;

    private CroppingViewModel? _croppingViewModel;

    /// <summary>
    /// Handle picked on the last press that hit one; move handling does nothing while it is null.
    /// </summary>
    private SelectionHandleType? _handleType;

    /// <summary>
    /// Canvas position of the last processed pointer event, so each move applies only the distance
    /// travelled since then.
    /// </summary>
    private Point _previous;

    protected override void OnAttachedToVisualTree()
    {
        if (AssociatedObject == null) return;

        // Tunnel routing runs this handler on the way down to the pressed child, before handlers
        // inside the border see the press.
        AssociatedObject.AddHandler(
            InputElement.PointerPressedEvent,
            CropBorder_PointerPressed,
            RoutingStrategies.Tunnel);
    }

    protected override void OnDetachedFromVisualTree()
    {
        if (_canvas != null)
        {
            _canvas.PointerMoved -= Canvas_PointerMoved;
            _canvas.PointerReleased -= Canvas_PointerReleased;
        }

        _canvas = null;

        if (AssociatedObject == null) return;

        AssociatedObject.RemoveHandler(
            InputElement.PointerPressedEvent,
            CropBorder_PointerPressed);
    }

    private void CropBorder_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (AssociatedObject is not CropBorder cropBorder) return;

        // Ancestors are looked up on every press rather than at attach time, so the lookup follows
        // wherever the border currently sits in the visual tree.
        var canvas = AssociatedObject.FindAncestorOfType<Canvas>();
        if (canvas == null) return;

        var croppingView = AssociatedObject.FindAncestorOfType<CroppingView>();
        if (croppingView == null) return;

        if (croppingView.DataContext is not CroppingViewModel croppingViewModel) return;


        // These fields must be set before the bounds test below, since IsClickInsideBounds and the
        // handle tests read _croppingViewModel and return false while it is null.
        _cropBorder = cropBorder;
        _canvas = canvas;
        _croppingView = croppingView;
        _croppingViewModel = croppingViewModel;

        var clickedPosition = e.GetPosition(canvas);

        // A press outside the rectangle and every handle circle returns without marking the event
        // handled, so other controls still receive it.
        if (!IsClickInsideBounds(clickedPosition.X, clickedPosition.Y))
        {
            return;
        }

        // A press inside the rectangle but off every handle clears _handleType.
        if (IsClickInsideSelectionHandle(clickedPosition.X, clickedPosition.Y))
        {
            _handleType = GetClickedSelectionHandleType(clickedPosition.X, clickedPosition.Y);
        }
        else
        {
            _handleType = null;
        }

        _previous = e.GetPosition(_canvas);

        // Move and release are observed on the canvas, not the border, so the drag keeps tracking
        // after the pointer leaves the border's area.
        _canvas.PointerMoved += Canvas_PointerMoved;
        _canvas.PointerReleased += Canvas_PointerReleased;

        // Marking the tunnelling press handled stops it from reaching the border's children and
        // later handlers.
        e.Handled = true;
    }

    private void Canvas_PointerMoved(object? sender, PointerEventArgs e)
    {
        ResizeCropBox(e);
    }

    private void ResizeCropBox(PointerEventArgs e)
    {
        if (AssociatedObject == null) return;

        if (_croppingViewModel == null) return;

        // Without a handle nothing is resized, although the move subscription stays active until
        // release.
        if (_handleType == null) return;

        var mousePosition = e.GetPosition(_canvas);
        var croppingViewModel = _croppingViewModel;

        switch (_handleType)
        {
            case SelectionHandleType.TopLeft:
                ResizeTopLeft(mousePosition, croppingViewModel);
                break;

            case SelectionHandleType.TopSide:
                ResizeTopSide(mousePosition, croppingViewModel);
                break;

            case SelectionHandleType.TopRight:
                ResizeTopRight(mousePosition, croppingViewModel);
                break;

            case SelectionHandleType.RightSide:
                ResizeRightSide(mousePosition, croppingViewModel);
                break;

            case SelectionHandleType.BottomRight:
                ResizeBottomRight(mousePosition, croppingViewModel);
                break;

            case SelectionHandleType.BottomSide:
                ResizeBottomSide(mousePosition, croppingViewModel);
                break;

            case SelectionHandleType.BottomLeft:
                ResizeBottomLeft(mousePosition, croppingViewModel);
                break;

            case SelectionHandleType.LeftSide:
                ResizeLeftSide(mousePosition, croppingViewModel);
                break;
        }

        // Clamping after every step keeps the rectangle inside the image between events, so the
        // next delta starts from a valid box.
        ClampCropBox(croppingViewModel);

        // Saving the position after applying it makes the next move's delta start here.
        _previous = mousePosition;
    }

    /// <summary>
    /// Pulls the rectangle back inside the image while keeping the far edge fixed on left or top
    /// overshoot: with X = -3 and Width = 50, Width becomes 47 and X becomes 0, so the right edge
    /// stays at 47. Right and bottom overshoot only shortens Width or Height.
    /// </summary>
    private void ClampCropBox(CroppingViewModel croppingViewModel)
    {
        if (croppingViewModel.X < 0)
        {
            croppingViewModel.Width += croppingViewModel.X;
            croppingViewModel.X = 0;
        }

        if (croppingViewModel.Y < 0)
        {
            croppingViewModel.Height += croppingViewModel.Y;
            croppingViewModel.Y = 0;
        }

        if (croppingViewModel.X + croppingViewModel.Width > croppingViewModel.ImageWidth)
        {
            croppingViewModel.Width = croppingViewModel.ImageWidth - croppingViewModel.X;
        }

        if (croppingViewModel.Y + croppingViewModel.Height > croppingViewModel.ImageHeight)
        {
            croppingViewModel.Height = croppingViewModel.ImageHeight - croppingViewModel.Y;
        }
    }

    /// <summary>
    /// Moves the top-left corner while the bottom-right stays put: from previous (10, 10) to (15,
    /// 12), Width drops by 5 and X rises by 5, Height drops by 2 and Y rises by 2.
    /// </summary>
    private void ResizeTopLeft(Point mousePosition, CroppingViewModel croppingViewModel)
    {
        var horizontalMovement = Math.Min(mousePosition.X - _previous.X, croppingViewModel.Width);
        var verticalMovement = mousePosition.Y - _previous.Y;

        croppingViewModel.Width -= horizontalMovement;
        croppingViewModel.X += horizontalMovement;

        croppingViewModel.Height -= verticalMovement;
        croppingViewModel.Y += verticalMovement;
    }

    private void ResizeTopSide(Point mousePosition, CroppingViewModel croppingViewModel)
    {
        croppingViewModel.Height -= (mousePosition.Y - _previous.Y);
        croppingViewModel.Y += (mousePosition.Y - _previous.Y);
    }

    /// <summary>
    /// The vertical delta is previous minus current, so dragging up by 4 adds 4 to Height and
    /// subtracts 4 from Y, keeping the bottom edge fixed while the right edge follows the pointer.
    /// </summary>
    private void ResizeTopRight(Point mousePosition, CroppingViewModel croppingViewModel)
    {
        var horizontalMovement = mousePosition.X - _previous.X;
        var verticalMovement = _previous.Y - mousePosition.Y;

        croppingViewModel.Width += horizontalMovement;
        croppingViewModel.Height += verticalMovement;
        croppingViewModel.Y -= verticalMovement;
    }

    private void ResizeRightSide(Point mousePosition, CroppingViewModel croppingViewModel)
    {
        croppingViewModel.Width += mousePosition.X - _previous.X;
    }

    private void ResizeBottomRight(Point mousePosition, CroppingViewModel croppingViewModel)
    {
        var horizontalMovement = mousePosition.X - _previous.X;
        var verticalMovement = mousePosition.Y - _previous.Y;

        croppingViewModel.Width += horizontalMovement;
        croppingViewModel.Height += verticalMovement;
    }

    private void ResizeBottomSide(Point mousePosition, CroppingViewModel croppingViewModel)
    {
        croppingViewModel.Height += mousePosition.Y - _previous.Y;
    }

    /// <summary>
    /// Mirrors the top-right case: the horizontal delta is previous minus current, so dragging left
    /// grows Width and shifts X by the same amount, keeping the right edge fixed.
    /// </summary>
    private void ResizeBottomLeft(Point mousePosition, CroppingViewModel croppingViewModel)
    {
        var horizontalMovement = _previous.X - mousePosition.X;
        var verticalMovement = mousePosition.Y - _previous.Y;

        croppingViewModel.Width += horizontalMovement;
        croppingViewModel.Height += verticalMovement;
        croppingViewModel.X -= horizontalMovement;
    }

    /// <summary>
    /// X and Width change by opposite amounts, so the right edge X + Width stays fixed.
    /// </summary>
    private void ResizeLeftSide(Point mousePosition, CroppingViewModel croppingViewModel)
    {
        var horizontalMovement = Math.Min(mousePosition.X - _previous.X, croppingViewModel.Width);
        croppingViewModel.X += horizontalMovement;
        croppingViewModel.Width -= horizontalMovement;
    }

    private void Canvas_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_canvas == null) return;
        if (AssociatedObject == null) return;

        _canvas.PointerMoved -= Canvas_PointerMoved;
        _canvas.PointerReleased -= Canvas_PointerReleased;

        // With the view model cleared, the bounds and handle tests return false until the next
        // press stores it again.
        _canvas = null;
        _croppingView = null;
        _croppingViewModel = null;
    }

    /// <summary>
    /// True for a point on or within the rectangle's edges, or within any handle's circle; the
    /// handle test comes first because corner and side circles reach 40 units beyond the rectangle.
    /// </summary>
    public bool IsClickInsideBounds(double clickX, double clickY)
    {
        if (_croppingViewModel == null) return false;

        if (IsClickInsideSelectionHandle(clickX, clickY)) return true;

        if (clickX < _croppingViewModel.X) return false;

        if (clickY < _croppingViewModel.Y) return false;

        if (clickX > _croppingViewModel.X + _croppingViewModel.Width) return false;

        if (clickY > _croppingViewModel.Y + _croppingViewModel.Height) return false;


        return true;
    }

    /// <summary>
    /// Returns the first handle in the enum's declaration order whose circle contains the point, so
    /// on a small rectangle, where circles overlap, that order decides. If none contains it the
    /// result is the enum's default value, which is why the caller checks
    /// IsClickInsideSelectionHandle first.
    /// </summary>
    public SelectionHandleType GetClickedSelectionHandleType(double clickX, double clickY)
    {
        return Enum.GetValues(typeof (SelectionHandleType))
            .Cast<SelectionHandleType>()
            .FirstOrDefault(ht => IsClickInsideSelectionHandle(clickX, clickY, ht));
    }

    public bool IsClickInsideSelectionHandle(double clickX, double clickY)
    {
        var handleTypes = Enum.GetValues(typeof (SelectionHandleType))
            .Cast<SelectionHandleType>();

        foreach (var handleType in handleTypes)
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
        if (_croppingViewModel == null) return false;

        // Corner handles sit on the rectangle's corners and side handles at the midpoints of their
        // edges: TopSide of a box at X 100 with Width 60 is at X 130, at the box's Y.
        var handleX = handleType switch
        {
            SelectionHandleType.TopLeft => _croppingViewModel.X,
            SelectionHandleType.TopSide => _croppingViewModel.X + _croppingViewModel.Width / 2.0,
            SelectionHandleType.TopRight => _croppingViewModel.X + _croppingViewModel.Width,
            SelectionHandleType.RightSide => _croppingViewModel.X + _croppingViewModel.Width,
            SelectionHandleType.BottomRight => _croppingViewModel.X + _croppingViewModel.Width,
            SelectionHandleType.BottomSide => _croppingViewModel.X + _croppingViewModel.Width / 2.0,
            SelectionHandleType.BottomLeft => _croppingViewModel.X,
            SelectionHandleType.LeftSide => _croppingViewModel.X,
            _ => _croppingViewModel.X
        };

        var handleY = handleType switch
        {
            SelectionHandleType.TopLeft => _croppingViewModel.Y,
            SelectionHandleType.TopSide => _croppingViewModel.Y,
            SelectionHandleType.TopRight => _croppingViewModel.Y,
            SelectionHandleType.RightSide => _croppingViewModel.Y + _croppingViewModel.Height / 2.0,
            SelectionHandleType.BottomRight => _croppingViewModel.Y + _croppingViewModel.Height,
            SelectionHandleType.BottomSide => _croppingViewModel.Y + _croppingViewModel.Height,
            SelectionHandleType.BottomLeft => _croppingViewModel.Y + _croppingViewModel.Height,
            SelectionHandleType.LeftSide => _croppingViewModel.Y + _croppingViewModel.Height / 2.0,
            _ => _croppingViewModel.Y
        };

        return IsClickInsideSelectionHandle(handleX, handleY, clickX, clickY);
    }

    public bool IsClickInsideSelectionHandle(double clickX, double clickY, double handleCenterX, double handleCenterY)
    {
        // Hit radius in canvas units; comparing squared distance with the squared radius avoids a
        // square root. A centre at (100, 100) and a point at (130, 120) give 900 + 400 = 1300,
        // within 1600, so it is a hit.
        var handleRadius = 40;

        double horizontalDistance = handleCenterX - clickX;
        double verticalDistance = handleCenterY - clickY;

        return horizontalDistance * horizontalDistance + verticalDistance * verticalDistance <=
               handleRadius * handleRadius;
    }
}
