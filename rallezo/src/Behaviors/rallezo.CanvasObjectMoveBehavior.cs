/*
 * Lets the user drag a canvas object on the editor canvas with the left mouse button, or resize it
 * when the press lands on a selection handle of a rectangle-selecting object. A tunnelling press
 * handler checks the press, selects the object, opens a transform on the editor view model and
 * then subscribes to the canvas's move and release events; the release handler closes the
 * transform and unsubscribes. Between those calls the fields hold the canvas, the editor view, the
 * last pointer position and, for a resize, the handle being held. Each move applies only the
 * change since the previous event.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using rallezo.Domain.Entities;
using rallezo.ViewModels.Editor;
using rallezo.ViewModels.Editor.CanvasObjects;
using rallezo.Views;
using rallezo.Views.Editor;
using System.Linq;

namespace rallezo.Behaviors
{
    public class CanvasObjectMoveBehavior : Behavior<Control>
    {
        private Canvas? _canvas;
        private EditorView? _editorView;
        /// <summary>
        /// Pointer position in canvas coordinates at the last processed event; each move or resize
        /// step measures its delta from here and then overwrites it.
        /// </summary>
        private Avalonia.Point _previous;

        /// <summary>
        /// Set at press time and cleared on release; while false, pointer moves drag the object
        /// instead of resizing it.
        /// </summary>
        private bool _resize;
        private SelectionHandleType? _handleType;

        protected override void OnAttachedToVisualTree()
        {
            if (AssociatedObject == null)
                return;

            // Tunnel routing runs this handler before child controls such as a TextBox see the
            // press, so the behavior decides first whether a drag starts.
            AssociatedObject.AddHandler(InputElement.PointerPressedEvent, CanvasObject_PointerPressed, RoutingStrategies.Tunnel);
        }

        protected override void OnDetachedFromVisualTree()
        {
            _canvas = null;

            if (AssociatedObject == null)
                return;

            AssociatedObject.RemoveHandler(InputElement.PointerPressedEvent, CanvasObject_PointerPressed);
        }

        private void CanvasObject_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            ICanvasObject? canvasObject = null;
            Canvas? canvas = null;
            EditorView? editorView = null;
            EditorViewModel? editorViewModel = null;

            // A drag needs a left press while the editor's selection mode is Inactive; if any
            // check fails the method returns before touching any field.
            if (AssociatedObject != null &&
                AssociatedObject.DataContext is ICanvasObject co &&
                (canvas = AssociatedObject.FindAncestorOfType<Canvas>()) != null &&
                (editorView = AssociatedObject.FindAncestorOfType<EditorView>()) != null &&
                editorView.DataContext is EditorViewModel evm &&
                evm.SelectionMode == rallezo.Domain.Entities.SelectionMode.Inactive &&
                e.Properties.IsLeftButtonPressed)
            {
                canvasObject = co;
                editorViewModel = evm;
            }
            else
            {
                return;
            }

            _canvas = canvas;
            _editorView = editorView;

            // Canvas coordinates are used for the bounds and handle tests here and for every later
            // delta.
            var mousePosition = e.GetPosition(canvas);

            if (!canvasObject.IsClickInsideBounds(mousePosition.X, mousePosition.Y))
                return;

            if (!canvasObject.IsSelectable)
                return;

            // Selection happens before the text check, so clicking into selectable text still
            // selects the object even though no drag starts.
            editorViewModel.SelectCanvasObject(canvasObject);

            // Check if the source of the event lies within a TextBox
            // Check also if its Text is selectable
            // This is neccessary to enable letting the user
            // select the text within the TextBox or the associated object itself
            if (e.Source is Avalonia.Visual sourceVisual &&
                IsSourceInTextBox(sourceVisual) &&
                IsTextBoxTextSelectable(sourceVisual))
            {
                return;
            }

            var top = TopLevel.GetTopLevel(canvas);
            if (top is not null)
                top.FocusManager?.ClearFocus();

            // Each begin here is paired with EndCanvasObjectTransform in the release handler.
            editorViewModel.BeginCanvasObjectTransform();

            // if clicked on Selection Handle => resize
            if (canvasObject.IsClickInsideSelectionHandle(mousePosition.X, mousePosition.Y) &&
                canvasObject is RectangleSelectingCanvasObject rectSelCanvObj)
            {
                _resize = true;
                _handleType = rectSelCanvObj.GetClickedSelectionHandleType(mousePosition.X, mousePosition.Y);
            }

            _previous = e.GetPosition(_canvas);

            // Move and release are watched on the canvas, not the control, so the drag continues
            // when the pointer leaves the object's own area.
            _canvas.PointerMoved += Canvas_PointerMoved;
            _canvas.PointerReleased += Canvas_PointerReleased;

            // Marking the press handled stops it from tunnelling further down to the object's
            // child controls.
            e.Handled = true;
        }

        private void Canvas_PointerMoved(object? sender, PointerEventArgs e)
        {
            if (AssociatedObject?.DataContext is not ICanvasObject canvasObject)
                return;

            if (_resize)
            {
                ResizeCanvasObject(e, canvasObject);
                return;
            }

            MoveCanvasObject(e);
        }

        /// <summary>
        /// Dispatches on the handle chosen at press time; ImageCanvasObject keeps its aspect ratio,
        /// which applies only to corner handles, because side handles take no ratio argument.
        /// _previous is updated after the switch, so the next event's delta starts from this
        /// position.
        /// </summary>
        private void ResizeCanvasObject(PointerEventArgs e, ICanvasObject canvasObject)
        {
            if (AssociatedObject is null
                || canvasObject is not RectangleSelectingCanvasObject rectSelCanvasObject
                || _handleType is null)
                return;

            bool fixAspectRatio = false;
            if (rectSelCanvasObject is ImageCanvasObject)
                fixAspectRatio = true;

            var mousePos = e.GetPosition(_canvas);
            switch (_handleType)
            {
                case SelectionHandleType.TopLeft:
                    ResizeTopLeft(mousePos, rectSelCanvasObject, fixAspectRatio);
                    break;
                case SelectionHandleType.TopSide:
                    ResizeTopSide(mousePos, rectSelCanvasObject);
                    break;
                case SelectionHandleType.TopRight:
                    ResizeTopRight(mousePos, rectSelCanvasObject, fixAspectRatio);
                    break;
                case SelectionHandleType.RightSide:
                    ResizeRightSide(mousePos, rectSelCanvasObject);
                    break;
                case SelectionHandleType.BottomRight:
                    ResizeBottomRight(mousePos, rectSelCanvasObject, fixAspectRatio);
                    break;
                case SelectionHandleType.BottomSide:
                    ResizeBottomSide(mousePos, rectSelCanvasObject);
                    break;
                case SelectionHandleType.BottomLeft:
                    ResizeBottomLeft(mousePos, rectSelCanvasObject, fixAspectRatio);
                    break;
                case SelectionHandleType.LeftSide:
                    ResizeLeftSide(mousePos, rectSelCanvasObject);
                    break;
            }

            _previous = mousePos;
        }

        /// <summary>
        /// The corner follows the pointer: width and height shrink by the deltas while X and Y grow
        /// by them, so the bottom-right corner stays fixed. With a fixed ratio the larger delta
        /// wins and the other is derived from it; for example, with AspectRatio 2 and deltas 10 and
        /// 3, deltaY becomes 5, so Width drops 10, X rises 10, Height drops 5 and Y rises 5.
        /// </summary>
        private void ResizeTopLeft(Avalonia.Point mousePosition, RectangleSelectingCanvasObject rectSelectingCanvasObject, bool fixAspectRatio = false)
        {
            var deltaX = mousePosition.X - _previous.X;
            var deltaY = mousePosition.Y - _previous.Y;

            if (fixAspectRatio)
            {
                if (System.Math.Abs(deltaX) >= System.Math.Abs(deltaY))
                    deltaY = deltaX / rectSelectingCanvasObject.AspectRatio;
                else
                    deltaX = deltaY * rectSelectingCanvasObject.AspectRatio;
            }

            rectSelectingCanvasObject.Width -= deltaX;
            rectSelectingCanvasObject.X += deltaX;

            rectSelectingCanvasObject.Height -= deltaY;
            rectSelectingCanvasObject.Y += deltaY;
        }

        /// <summary>
        /// Y moves by the vertical delta and Height changes by the opposite amount, so the bottom
        /// edge stays put.
        /// </summary>
        private void ResizeTopSide(Avalonia.Point mousePosition, RectangleSelectingCanvasObject rectSelectingCanvasObject)
        {
            rectSelectingCanvasObject.Height -= (mousePosition.Y - _previous.Y);
            rectSelectingCanvasObject.Y += (mousePosition.Y - _previous.Y);
        }

        /// <summary>
        /// deltaY is previous minus current, so both deltas mean growth: dragging right 6 and up 4
        /// adds 6 to Width and 4 to Height, and Y moves up 4 to hold the bottom-left corner.
        /// </summary>
        private void ResizeTopRight(Avalonia.Point mousePosition, RectangleSelectingCanvasObject rectSelectingCanvasObject, bool fixAspectRatio = false)
        {
            var deltaX = mousePosition.X - _previous.X;
            var deltaY = _previous.Y - mousePosition.Y;

            if (fixAspectRatio)
            {
                if (System.Math.Abs(deltaX) >= System.Math.Abs(deltaY))
                    deltaY = deltaX / rectSelectingCanvasObject.AspectRatio;
                else
                    deltaX = deltaY * rectSelectingCanvasObject.AspectRatio;
            }

            rectSelectingCanvasObject.Width += deltaX;

            rectSelectingCanvasObject.Height += deltaY;
            rectSelectingCanvasObject.Y -= deltaY;
        }

        /// <summary>
        /// Only Width changes, so the left edge stays where it is.
        /// </summary>
        private void ResizeRightSide(Avalonia.Point mousePosition, RectangleSelectingCanvasObject rectSelectingCanvasObject)
        {
            rectSelectingCanvasObject.Width += (mousePosition.X - _previous.X);
        }

        /// <summary>
        /// X and Y are untouched, so the top-left corner stays fixed and both deltas grow the size
        /// directly.
        /// </summary>
        private void ResizeBottomRight(Avalonia.Point mousePosition, RectangleSelectingCanvasObject rectSelectingCanvasObject, bool fixAspectRatio = false)
        {
            var deltaX = mousePosition.X - _previous.X;
            var deltaY = mousePosition.Y - _previous.Y;

            if (fixAspectRatio)
            {
                if (System.Math.Abs(deltaX) >= System.Math.Abs(deltaY))
                    deltaY = deltaX / rectSelectingCanvasObject.AspectRatio;
                else
                    deltaX = deltaY * rectSelectingCanvasObject.AspectRatio;
            }

            rectSelectingCanvasObject.Width += deltaX;
            rectSelectingCanvasObject.Height += deltaY;
        }

        private void ResizeBottomSide(Avalonia.Point mousePosition, RectangleSelectingCanvasObject rectSelectingCanvasObject)
        {
            rectSelectingCanvasObject.Height += (mousePosition.Y - _previous.Y);
        }

        /// <summary>
        /// deltaX is previous minus current, so moving left grows Width while X shifts left by the
        /// same amount, keeping the right edge fixed.
        /// </summary>
        private void ResizeBottomLeft(Avalonia.Point mousePosition, RectangleSelectingCanvasObject rectSelectingCanvasObject, bool fixAspectRatio = false)
        {
            var deltaX = _previous.X - mousePosition.X;
            var deltaY = mousePosition.Y - _previous.Y;

            if (fixAspectRatio)
            {
                if (System.Math.Abs(deltaX) >= System.Math.Abs(deltaY))
                    deltaY = deltaX / rectSelectingCanvasObject.AspectRatio;
                else
                    deltaX = deltaY * rectSelectingCanvasObject.AspectRatio;
            }

            rectSelectingCanvasObject.Width += deltaX;
            rectSelectingCanvasObject.Height += deltaY;
            rectSelectingCanvasObject.X -= deltaX;
        }

        /// <summary>
        /// X follows the pointer and Width changes by the opposite amount, so the right edge stays
        /// put.
        /// </summary>
        private void ResizeLeftSide(Avalonia.Point mousePosition, RectangleSelectingCanvasObject rectSelectingCanvasObject)
        {
            rectSelectingCanvasObject.X += (mousePosition.X - _previous.X);
            rectSelectingCanvasObject.Width -= (mousePosition.X - _previous.X);
        }

        /// <summary>
        /// Adds the pointer's change since the last event to X and Y, then stores the new position
        /// as the next baseline; the size is left as it is.
        /// </summary>
        private void MoveCanvasObject(PointerEventArgs e)
        {

            if (AssociatedObject?.DataContext is not ICanvasObject canvasObject)
                return;

            var mousePosition = e.GetPosition(_canvas);

            var deltaX = mousePosition.X - _previous.X;
            var deltaY = mousePosition.Y - _previous.Y;

            canvasObject.X += deltaX;
            canvasObject.Y += deltaY;

            _previous = mousePosition;
        }


        private void Canvas_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            // The drag ends even when the object has lost its data context, so the canvas
            // handlers never stay attached.
            if (_canvas == null)
                return;

            // The view stored at press time is used first, and the ancestor lookup serves only
            // when none was stored.
            var editorView = _editorView ?? AssociatedObject?.FindAncestorOfType<EditorView>();

            if (editorView?.DataContext is EditorViewModel editorViewModel)
                editorViewModel.EndCanvasObjectTransform();

            // Unsubscribing and clearing _canvas makes any later release without a new press
            // return early.
            _canvas.PointerMoved -= Canvas_PointerMoved;
            _canvas.PointerReleased -= Canvas_PointerReleased;
            _canvas = null;

            // Resize state is reset so the next press starts as a move unless it hits a handle
            // again.
            _resize = false;
            _handleType = null;
        }


        /// <summary>
        /// The true argument includes the source visual itself, so a press directly on a TextBox
        /// counts.
        /// </summary>
        private bool IsSourceInTextBox(Avalonia.Visual visual)
            => visual.FindAncestorOfType<TextBox>(true) != null;

        /// <summary>
        /// Matches an ancestor whose type is exactly DockPanel and whose name is
        /// PART_InnerDockPanel; subclasses of DockPanel do not match because of the exact type
        /// comparison.
        /// </summary>
        private bool IsTextBoxTextSelectable(Avalonia.Visual visual)
            => visual.GetVisualAncestors()
                     .Where(va => va.GetType() == typeof(DockPanel))
                     .Any(dp => dp.Name == "PART_InnerDockPanel");
    }
}
