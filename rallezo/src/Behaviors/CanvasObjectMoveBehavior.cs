/*
 * Lets the mouse select and edit one canvas object, in place of whole-object dragging where a part
 * is grabbed. A left press in selection mode selects the object and picks what the drag will
 * change: an edited point, a label, a background point, a curve handle, a marker, a line end, a
 * resize handle, or the whole object. The press opens a transform on the editor view model,
 * subscribes to the canvas's move and release events and captures the pointer. Each move then
 * applies to the object only the part chosen at press time. A release or lost capture calls
 * EndDrag, which undoes all of this and closes the transform.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using rallezo.ViewModels.Editor;
using rallezo.ViewModels.Editor.CanvasObjects;
using Avalonia.Xaml.Interactivity;
using rallezo.Services.Editor;
using rallezo.Views.Editor;

namespace rallezo.Behaviors;

public class CanvasObjectMoveBehavior : Behavior<Control>
{
    private EditorView? _editorView;
    private Canvas? _canvas;
    /// <summary>
    /// The control holding pointer capture during a drag; null when no drag is running.
    /// </summary>
    private Control? _holding;
    /// <summary>
    /// Last pointer position on the canvas; moves and resizes apply the change since this point,
    /// then update it.
    /// </summary>
    private Point _previous;
    /// <summary>
    /// The pointer that started the drag; releases and capture losses from other pointers are
    /// ignored.
    /// </summary>
    private IPointer? _pointer;
    private bool _resize;
    private SelectionHandleType? _handleType;
    private LineEnd? _lineEnd;
    private LineEnd? _cutMarker;
    private int? _cutCurveHandle;
    private LineEnd? _cutLabel;
    private int? _cutBackgroundPoint;
    private bool _isDraggingPoint;
    /// <summary>
    /// Offset from the click to the grabbed point, so the point keeps its distance from the cursor
    /// instead of jumping onto it.
    /// </summary>
    private Vector _pointOffset;
    private Vector _lineEndOffset;

    protected override void OnAttachedToVisualTree()
    {
        if (AssociatedObject is null) return;
        // Tunnel routing runs this handler before controls inside the object, such as a TextBox,
        // can handle the press.
        AssociatedObject.AddHandler(InputElement.PointerPressedEvent, CanvasObject_PointerPressed, RoutingStrategies.Tunnel);
    }

    protected override void OnDetachedFromVisualTree()
    {
        // Ends any running drag first, so canvas subscriptions and pointer capture do not outlive
        // the control.
        EndDrag();
        if (AssociatedObject is null) return;
        AssociatedObject.RemoveHandler(InputElement.PointerPressedEvent, CanvasObject_PointerPressed);
    }

    private void CanvasObject_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // These guards leave the event unhandled, so other handlers still receive presses outside
        // selection mode or from other buttons.
        if (AssociatedObject?.DataContext is not ICanvasObject canvasObject ||
            // Note: Assume that the object is controlled by Canvas.
            AssociatedObject.FindAncestorOfType<Canvas>() is not { } canvas ||
            AssociatedObject.FindAncestorOfType<EditorView>() is not { } editorView ||
            editorView.DataContext is not EditorViewModel { SelectionMode: rallezo.Domain.Entities.SelectionMode.ObjectSelect } viewModel ||
            !e.Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Can't edit when locked
        if (!viewModel.CanEditNow)
        {
            // Consuming the press keeps anything else from acting on a locked document.
            e.Handled = true;
            return;
        }
        // Stored before the bounds check; if a later check returns early, EndDrag still sets
        // _canvas back to null because no drag is held.
        _canvas = canvas;
        _editorView = editorView;

        var clickedPoint = e.GetPosition(canvas);
        if (!canvasObject.IsClickInsideBounds(clickedPoint.X, clickedPoint.Y))
        {
            // Returning unhandled lets a press outside this object's bounds reach objects below
            // it.
            return;
        }

        // ObjectOutlinerPanel で Selectable を false にしたオブジェクトは
        // アウトライナーからの再選択・削除のみ可能。キャンバス上での選択と移動を抑止する。
        if (!canvasObject.IsSelectable)
        {
            return;
        }
        // Selection comes before the text check, so clicking into editable text still selects the
        // object while the press goes on to the TextBox.
        viewModel.SelectCanvasObject(canvasObject);

        if (e.Source is Visual { } sourceVisual && IsSourceInTextBox(sourceVisual) && IsTextBoxTextSelectable(sourceVisual))
        {
            return;
        }

        // A double click only toggles point editing; it starts no transform and no drag.
        if (canvasObject is IPointEditingCanvasObject pointEditingForToggle && e.ClickCount == 2)
        {
            pointEditingForToggle.IsEditingPoints = !pointEditingForToggle.IsEditingPoints;
            e.Handled = true;
            return;
        }

        // Making the control focusable lets it take keyboard focus from the press, while IsTabStop
        // false keeps it out of tab navigation.
        AssociatedObject.Focusable = true;
        AssociatedObject.IsTabStop = false;
        AssociatedObject.Focus(NavigationMethod.Pointer, e.KeyModifiers);

        // A drag still running from an earlier press is ended first, so its subscriptions and
        // transform are not doubled. EndDrag clears the canvas, so it is stored again.
        EndDrag();
        _canvas = canvas;

        // Every path after this point must reach EndCanvasObjectTransform, either in the branch
        // below that misses every point or through EndDrag.
        viewModel.BeginCanvasObjectTransform();

        // While points are edited, only a press on a point starts a drag; a miss closes the
        // transform and consumes the press, so the object is never moved as a whole in this mode.
        if (canvasObject is IPointEditingCanvasObject pointEditing && pointEditing.IsEditingPoints)
        {
            if (pointEditing.PickPointAt(clickedPoint.X, clickedPoint.Y) is { } linePoint)
            {
                _isDraggingPoint = true;
                // Example: point at (100,50) clicked at (103,48) gives offset (-3,2); a later
                // pointer at (110,60) moves the point to (107,62).
                _pointOffset = new Point(linePoint.X, linePoint.Y) - clickedPoint;
            }
            else
            {
                viewModel.EndCanvasObjectTransform();
                e.Handled = true;
                return;
            }
        }
        else if (canvasObject is MarkedRangeCanvasObject markedRangeCanvasObject)
        {
            // Targets are tested in priority order: label, existing background point, curve
            // handle, marker, then a new background point. Each test runs only if every earlier
            // one found nothing, so at most one target is set.
            var cutCanvasObject = canvasObject as CutCanvasObject;

            _cutLabel = markedRangeCanvasObject.GetClickedLabelHandle(clickedPoint.X, clickedPoint.Y);
            if (_cutLabel is { } label)
            {
                // End uses the second label handle only when there are exactly two; otherwise both
                // ends use the first.
                var linePoint = markedRangeCanvasObject.LabelHandles[markedRangeCanvasObject.LabelHandles.Count == 2 && label == LineEnd.End ? 1 : 0];
                _lineEndOffset = new Point(linePoint.X, linePoint.Y) - clickedPoint;
            }

            _cutBackgroundPoint = _cutLabel is not null ? null : cutCanvasObject?.GetClickedBackgroundPoint(clickedPoint.X, clickedPoint.Y);
            // Curve handles can be grabbed only while the object is selected.
            _cutCurveHandle = _cutLabel is not null || _cutBackgroundPoint is not null || !markedRangeCanvasObject.IsSelected ? null : cutCanvasObject?.GetClickedCurveHandle(clickedPoint.X, clickedPoint.Y);
            if (_cutCurveHandle is { } curveHandleIndex)
            {
                if (cutCanvasObject is not null)
                {
                    var linePoint = cutCanvasObject.CurveHandles[curveHandleIndex];
                    _lineEndOffset = new Point(linePoint.X, linePoint.Y) - clickedPoint;
                }
            }

            _cutMarker = _cutLabel is not null || _cutBackgroundPoint is not null || _cutCurveHandle is not null ? null : markedRangeCanvasObject.GetClickedMarker(clickedPoint.X, clickedPoint.Y);
            if (_cutMarker is { } markerEnd)
            {
                var linePoint = markerEnd == LineEnd.Start ? markedRangeCanvasObject.StartPoint : markedRangeCanvasObject.EndPoint;
                _lineEndOffset = new Point(linePoint.X, linePoint.Y) - clickedPoint;
            }

            if (cutCanvasObject is not null)
            {
                // If no other target was hit, a new background point is inserted at the click and
                // becomes the dragged point. SelectedBackgroundPoint takes the result even when it
                // is null.
                _cutBackgroundPoint = _cutBackgroundPoint ?? (_cutLabel is not null || _cutCurveHandle is not null || _cutMarker is not null ? null : cutCanvasObject.InsertBackgroundPointAt(clickedPoint.X, clickedPoint.Y));
                cutCanvasObject.SelectedBackgroundPoint = _cutBackgroundPoint;
                if (_cutBackgroundPoint is { } bpIndex)
                {
                    var linePoint = cutCanvasObject.BackgroundHandles[bpIndex];
                    _lineEndOffset = new Point(linePoint.X, linePoint.Y) - clickedPoint;
                }
            }
        }
        else if (canvasObject as LineCanvasObject is { } lineCanvasObject)
        {
            // Pressing a line away from both ends leaves _lineEnd null, so moves shift the whole
            // line.
            _lineEnd = lineCanvasObject.GetClickedEnd(clickedPoint.X, clickedPoint.Y);
            if (_lineEnd is { } lineEnd)
            {
                var linePoint = lineEnd == LineEnd.Start ? lineCanvasObject.StartPoint : lineCanvasObject.EndPoint;
                _lineEndOffset = new Point(linePoint.X, linePoint.Y) - clickedPoint;
            }
        }
        else if (canvasObject.IsClickInsideSelectionHandle(clickedPoint.X, clickedPoint.Y) &&
            canvasObject is RectangleSelectingCanvasObject rectSelectingCanvasObject)
        {
            _resize = true;
            // The handle type may be null, and ResizeCanvasObject then does nothing.
            _handleType = rectSelectingCanvasObject.GetClickedSelectionHandleType(clickedPoint.X, clickedPoint.Y);
        }

        _previous = e.GetPosition(_canvas);
        // Subscribing on the canvas keeps the drag going when the pointer leaves the object's own
        // bounds.
        _canvas.PointerMoved += Canvas_PointerMoved;
        _canvas.PointerReleased += Canvas_PointerReleased;

        _pointer = e.Pointer;
        _holding = AssociatedObject;
        _holding.PointerCaptureLost += Holding_PointerCaptureLost;
        // Capture keeps pointer events coming to this control; losing capture ends the drag
        // through Holding_PointerCaptureLost.
        e.Pointer.Capture(_holding);
        e.Handled = true;
    }

    private void Canvas_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (AssociatedObject?.DataContext is null) return;

        if (AssociatedObject.DataContext is not ICanvasObject canvasObject) return;

        // Branches follow the same priority as the press, and each applies the stored offset to
        // the pointer position rather than adding a change.
        if (_isDraggingPoint && canvasObject is IPointEditingCanvasObject pointEditing)
        {
            var position = e.GetPosition(_canvas) + _pointOffset;
            pointEditing.MoveSelectedPoint(position.X, position.Y);
            return;
        }

        if (_cutLabel is { } label && canvasObject is MarkedRangeCanvasObject markedRangeCanvasObject)
        {
            var position = e.GetPosition(_canvas) + _lineEndOffset;
            markedRangeCanvasObject.MoveLabel(label, position.X, position.Y);
        }
        else if (_cutBackgroundPoint is { } bpIndex && canvasObject is CutCanvasObject cutCanvasObject)
        {
            var position = e.GetPosition(_canvas) + _lineEndOffset;
            cutCanvasObject.MoveBackgroundPoint(bpIndex, position.X, position.Y);
        }
        else if (_cutCurveHandle is { } curveHandleIndex && canvasObject is CutCanvasObject cutCanvasObject2)
        {
            var position = e.GetPosition(_canvas) + _lineEndOffset;
            cutCanvasObject2.MoveCurveHandle(curveHandleIndex, position.X, position.Y);
        }
        else if (_cutMarker is { } marker && canvasObject is MarkedRangeCanvasObject markedRangeCanvasObject2)
        {
            var position = e.GetPosition(_canvas) + _lineEndOffset;
            markedRangeCanvasObject2.MoveMarker(marker, position.X, position.Y);
        }
        else if (_lineEnd is { } lineEnd && canvasObject as LineCanvasObject is { } lineCanvasObject)
        {
            var position = e.GetPosition(_canvas) + _lineEndOffset;
            // Holding Shift is passed to MoveEnd while a line end is dragged.
            lineCanvasObject.MoveEnd(lineEnd, position.X, position.Y, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
        }
        else if (_resize)
        {
            ResizeCanvasObject(e, canvasObject);
        }
        else if (canvasObject is not MarkedRangeCanvasObject)
        {
            MoveCanvasObject(e);
        }
    }

    private void ResizeCanvasObject(PointerEventArgs e, ICanvasObject canvasObject)
    {
        if (AssociatedObject is null) return;
        if (canvasObject is not RectangleSelectingCanvasObject rectSelectingCanvasObject ||
            _handleType is null)
        {
            return;
        }

        var current = e.GetPosition(_canvas);

        // The change is measured since the last move event, and _previous is then updated so that
        // changes are not counted twice.
        ResizeBy(rectSelectingCanvasObject, (SelectionHandleType)_handleType, current.X - _previous.X, current.Y - _previous.Y);

        _previous = current;
    }

    /// <summary>
    /// リサイズをシミュレートする
    /// </summary>
    public static void ResizeBy(RectangleSelectingCanvasObject rectSelectingCanvasObject, SelectionHandleType handleType, double difX, double difY)
    {
        // Only images and circles keep their aspect ratio, and only on corner handles; side
        // handles change one dimension freely.
        var fixAspectRatio = rectSelectingCanvasObject is ImageCanvasObject or OvalCanvasObject { IsCircle: true };

        switch (handleType)
        {
            case SelectionHandleType.TopLeft:
                // Deltas are negated for left and top corners, because dragging left or up grows
                // the box there.
                ResizeCorner(rectSelectingCanvasObject, -difX, -difY, fixAspectRatio, true, true);
                break;
            case SelectionHandleType.TopSide:
                // Height shrinks while Y moves down by the same amount, so the bottom edge stays
                // put.
                rectSelectingCanvasObject.Height -= difY;
                rectSelectingCanvasObject.Y += difY;
                break;
            case SelectionHandleType.TopRight:
                ResizeCorner(rectSelectingCanvasObject, difX, -difY, fixAspectRatio, false, true);
                break;
            case SelectionHandleType.RightSide:
                rectSelectingCanvasObject.Width += difX;
                break;
            case SelectionHandleType.BottomRight:
                ResizeCorner(rectSelectingCanvasObject, difX, difY, fixAspectRatio, false, false);
                break;
            case SelectionHandleType.BottomSide:
                rectSelectingCanvasObject.Height += difY;
                break;
            case SelectionHandleType.BottomLeft:
                ResizeCorner(rectSelectingCanvasObject, -difX, difY, fixAspectRatio, true, false);
                break;
            case SelectionHandleType.LeftSide:
                // X moves right while width shrinks by the same amount, so the right edge stays
                // put.
                rectSelectingCanvasObject.X += difX;
                rectSelectingCanvasObject.Width -= difX;
                break;
        }
    }

    private static void ResizeCorner(RectangleSelectingCanvasObject rectSelectingCanvasObject, double growX,
        double growY, bool fixAspectRatio, bool moveLeft, bool moveTop)
    {
        if (fixAspectRatio)
        {
            // The axis with the larger change wins and the other is derived from AspectRatio.
            // Example: AspectRatio 2, growX 10, growY 3 gives growY 5.
            if (Math.Abs(growX) >= Math.Abs(growY))
            {
                growY = growX / rectSelectingCanvasObject.AspectRatio;
            }
            else
            {
                growX = growY * rectSelectingCanvasObject.AspectRatio;
            }
        }

        var startX = rectSelectingCanvasObject.X;
        var startY = rectSelectingCanvasObject.Y;

        var newWidth = rectSelectingCanvasObject.Width + growX;
        var newHeight = rectSelectingCanvasObject.Height + growY;

        rectSelectingCanvasObject.Width = newWidth;
        rectSelectingCanvasObject.Height = newHeight;
        // Moving the origin back by the growth keeps the opposite edge fixed. Example: X 100,
        // width 50, growX 10 gives width 60 and X 90, so the right edge stays at 150.
        rectSelectingCanvasObject.X = moveLeft ? startX - growX : startX;
        rectSelectingCanvasObject.Y = moveTop ? startY - growY : startY;
    }

    private void MoveCanvasObject(PointerEventArgs e)
    {
        if (AssociatedObject?.DataContext is not ICanvasObject canvasObject) return;

        var current = e.GetPosition(_canvas);

        // The object moves by the pointer's change since the last event.
        canvasObject.X += current.X - _previous.X;
        canvasObject.Y += current.Y - _previous.Y;

        _previous = current;
    }

    private void Canvas_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // With no stored pointer, any release ends the drag.
        if (_pointer is not null && !ReferenceEquals(e.Pointer, _pointer)) return;
        EndDrag();
    }

    private void Holding_PointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        if (_pointer is not null && !ReferenceEquals(e.Pointer, _pointer)) return;
        EndDrag();
    }

    private void EndDrag()
    {
        // Without a held control no drag is running, and only the canvas reference stored by the
        // press is cleared; this makes repeated calls harmless.
        if (_holding is null)
        {
            _canvas = null;
            return;
        }

        if (_canvas is not { } canvas)
        {
            return;
        }

        _canvas = null;

        // Handlers come off before capture is released, so the capture-lost event that
        // Capture(null) can raise does not enter EndDrag again.
        canvas.PointerMoved -= Canvas_PointerMoved;
        canvas.PointerReleased -= Canvas_PointerReleased;

        if (_holding is { } holding)
        {
            holding.PointerCaptureLost -= Holding_PointerCaptureLost;

            if (_pointer?.Captured == holding)
            {
                _pointer.Capture(null);
            }
        }

        _holding = null;
        _pointer = null;

        if (_editorView?.DataContext is EditorViewModel viewModel)
        {
            // Closes the transform opened at press time.
            viewModel.EndCanvasObjectTransform();
        }

        // Target fields are cleared so the next press starts with no stale target. The offsets are
        // left as they are, because a press sets them before they are used.
        _resize = false;
        _handleType = null;
        _lineEnd = null;
        _cutMarker = null;
        _cutCurveHandle = null;
        _cutLabel = null;
        _cutBackgroundPoint = null;
        _isDraggingPoint = false;
    }

    private bool IsSourceInTextBox(Visual visual)
    {
        // The search includes the visual itself.
        return visual.FindAncestorOfType<TextBox>(true) is not null;
    }

    private bool IsTextBoxTextSelectable(Visual visual)
    {
        // Only an ancestor whose exact type is DockPanel counts, so subclasses do not match; its
        // name must be PART_InnerDockPanel.
        return visual.GetVisualAncestors().Where(va => va.GetType() == typeof(DockPanel))
            .Any(dp => ((DockPanel)dp).Name == "PART_InnerDockPanel");
    }
}
