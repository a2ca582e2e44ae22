/*
 * Lets the user resize the attached control by dragging its edges or corners inside its parent,
 * and keeps the resulting rectangle proportional when the parent changes size. A press on the
 * control picks the edge or corner under the pointer. Later moves over the parent with the left
 * button held grow or shrink the control, and moves without a button set a matching resize cursor.
 * The left and top edges move through a TranslateTransform. Their offsets are stored relative to a
 * baseline parent size, so viewport changes of the enclosing DockPanel can rescale them. Tag and
 * Bounds changes of an Image inside that panel reset this state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using rallezo.Domain.Entities;
using System;

namespace rallezo.Behaviors
{
    public class DragPositionBehavior : Behavior<Control>
    {
        // Position drag

        private Control _parent;
        /// <summary>
        /// Nearest DockPanel ancestor. Its viewport changes drive the rescaling, and the first
        /// Image found under it is watched.
        /// </summary>
        private DockPanel _dockPanel;
        private Image _image;
        private Rect _previousViewport;
        private bool _viewportInitialised;

        private Window _window;
        /// <summary>
        /// Pointer position, in parent coordinates, at the press or at the last applied drag step.
        /// Each move applies the difference from it and then replaces it.
        /// </summary>
        Point _previous;

        // Null while the last press was away from every edge, so moves resize nothing.
        private DragSurface? _dragSurface;

        /// <summary>
        /// Offset of the left and top edges in units of the baseline parent size. The visible
        /// offset is this value times _xScale or _yScale, so 20 with _xScale 1.5 puts the left edge
        /// 30 in.
        /// </summary>
        private double _transformModifierX = 0;
        private double _transformModifierY = 0;

        /// <summary>
        /// Baseline parent size. Zero means none is captured yet. Resets set it back to zero, so
        /// the next viewport change recaptures the current parent size.
        /// </summary>
        private double _initialParentWidth = 0;
        private double _initialParentHeight = 0;

        /// <summary>
        /// Last parent size seen. ImageChanged compares the parent's size against it to detect a
        /// resize of the parent.
        /// </summary>
        private double _previousParentWidth = 0;
        private double _previousParentHeight = 0;

        /// <summary>
        /// Control size as a fraction of the parent size, recomputed after each drag step and
        /// reapplied on viewport changes. For example, width 300 in a 600-wide parent gives 0.5, so
        /// an 800-wide parent later yields a width of 400.
        /// </summary>
        private double _widthScale = 1;
        private double _heightScale = 1;

        /// <summary>
        /// Current parent size divided by the baseline, used to turn stored offsets into visible
        /// ones.
        /// </summary>
        private double _xScale = 1;
        private double _yScale = 1;

        protected override void OnAttached()
        {
            base.OnAttached();

            if (AssociatedObject != null)
            {
                // Presses are taken on the control itself. Moves and releases are taken on the
                // parent, so a drag keeps working once the pointer leaves the shrinking control.
                AssociatedObject.PointerPressed += AssociatedObject_PointerPressed;
                _parent = (Control)AssociatedObject.Parent;
                _dockPanel = AssociatedObject.FindAncestorOfType<DockPanel>();
            }
            if (_parent != null)
            {
                _parent.PointerMoved += Parent_PointerMoved;
                _parent.PointerReleased += Parent_PointerReleased;
            }

            if (_dockPanel != null)
            {
                _dockPanel.EffectiveViewportChanged += DockPanelPositionChanged;
                // Only the first Image found under the panel is watched for Tag and Bounds
                // changes.
                _image = _dockPanel.FindDescendantOfType<Image>();
            }
            if(_image != null)
            {
                _image.PropertyChanged += ImageChanged;
            }
            
        }

        /// <summary>
        /// Removes the handlers OnAttached added. Each step is guarded because attaching may have
        /// found no parent, panel or image.
        /// </summary>
        protected override void OnDetaching()
        {
            base.OnDetaching();

            if (AssociatedObject != null)
            {
                AssociatedObject.PointerPressed -= AssociatedObject_PointerPressed;
            }
            if (_parent != null)
            {
                _parent.PointerMoved -= Parent_PointerMoved;
                _parent.PointerReleased -= Parent_PointerReleased;
                _parent = null;
            }
            if (_dockPanel != null)
            {
                _dockPanel.EffectiveViewportChanged -= DockPanelPositionChanged;
            }
            if (_image != null)
            {
                _image.PropertyChanged -= ImageChanged;
            }

        }

        private void ImageChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {

            // The transform is not touched here. With the baseline at zero and every scale at one,
            // the next viewport change recaptures the baseline, sizes the control to the full
            // parent and moves the transform back to zero.
            if (e.Property == Control.TagProperty) // reset scaling when new image is loaded
            {
                _transformModifierX = 0;
                _transformModifierY = 0;
                _xScale = 1;
                _yScale = 1;
                _widthScale = 1;
                _heightScale = 1;
                _initialParentWidth = 0;
                _initialParentHeight = 0;
            }
            else if (e.Property == Visual.BoundsProperty)
            {
                // A reset happens only when the parent size differs from the last one seen. It
                // drops the drag state, zeroes the transform and makes the control fill the
                // parent. Bounds changes at an unchanged parent size only refresh the record
                // below.
                if(_previousParentHeight != _parent.Height || _previousParentWidth != _parent.Width)
                {
                    _transformModifierX = 0;
                    _transformModifierY = 0;
                    _xScale = 1;
                    _yScale = 1;
                    _widthScale = 1;
                    _heightScale = 1;
                    _initialParentWidth = 0;
                    _initialParentHeight = 0;

                    TranslateTransform mat = AssociatedObject.RenderTransform as TranslateTransform;
                    if (mat != null)
                    {
                        mat.X = 0;
                        mat.Y = 0;
                    }

                    AssociatedObject.Width = _parent.Width;
                    AssociatedObject.Height = _parent.Height;
                }
                _previousParentWidth = _parent.Width;
                _previousParentHeight = _parent.Height;
            }
            
        }

        private void DockPanelPositionChanged(object sender, EffectiveViewportChangedEventArgs e)
        {

            // The baseline is taken once, when the parent first reports a nonzero size. The
            // previous size is set at the same time, so ImageChanged does not treat that first
            // size as a resize.
            if (_parent.Width != 0 && _initialParentWidth == 0)
            {
                _initialParentWidth = _parent.Width;
                _previousParentWidth = _parent.Width;
            }
            if(_parent.Height != 0 && _initialParentHeight == 0)
            {
                _initialParentHeight = _parent.Height;
                _previousParentHeight = _parent.Height;
            }
            // The control first keeps its fraction of the parent, then the scales are recomputed
            // from the baseline. For example, a baseline width of 400 and a parent now 600 wide
            // give _xScale 1.5, so a stored offset of 20 is drawn at 30.
            AssociatedObject.Width = _parent.Width * _widthScale;
            AssociatedObject.Height = _parent.Height * _heightScale;
            if (_initialParentWidth != 0)
            {
                _xScale = _parent.Width / _initialParentWidth;
            }
            if(_initialParentHeight != 0)
            {
                _yScale = _parent.Height / _initialParentHeight;
            }

            // Only an existing TranslateTransform is repositioned. It is created on the first
            // press.
            TranslateTransform mat = AssociatedObject.RenderTransform as TranslateTransform;
            if (mat != null)
            {
                mat.X = _transformModifierX * _xScale;
                mat.Y = _transformModifierY * _yScale;
            }
        }

        private void AssociatedObject_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            if (AssociatedObject != null)
            {
                // Choose the edge under the pointer. Bounds ignores the render transform, so the
                // scaled offset is added to find the visible edge. Left and right are tested
                // before top and bottom, which lets corners win. If no edge matches, _dragSurface
                // is cleared, so the drag resizes nothing.
                _previous = e.GetPosition(_parent);

                // An edge counts when the pointer is within 10 units of it on either side. Once
                // the pointer is near the left edge, the top and bottom tests inside decide
                // between a corner and the plain side.
                if(Math.Abs(_previous.X - AssociatedObject.Bounds.Left - _transformModifierX * _xScale) < 10)
                {
                    if (Math.Abs(_previous.Y - AssociatedObject.Bounds.Top - _transformModifierY * _yScale) < 10)
                    {
                        _dragSurface = DragSurface.TopLeft;
                    }
                    else if (Math.Abs(_previous.Y - AssociatedObject.Bounds.Bottom - _transformModifierY * _yScale) < 10)
                    {
                        _dragSurface = DragSurface.BottomLeft;
                    }
                    else
                    {
                        _dragSurface = DragSurface.Left;
                    }
                }
                else if(Math.Abs(_previous.X - AssociatedObject.Bounds.Right - _transformModifierX * _xScale) < 10)
                {
                    if (Math.Abs(_previous.Y - AssociatedObject.Bounds.Top - _transformModifierY * _yScale) < 10)
                    {
                        _dragSurface = DragSurface.TopRight;
                    }
                    else if (Math.Abs(_previous.Y - AssociatedObject.Bounds.Bottom - _transformModifierY * _yScale) < 10)
                    {
                        _dragSurface = DragSurface.BottomRight;
                    }
                    else
                    {
                        _dragSurface = DragSurface.Right;
                    }
                }
                else if (Math.Abs(_previous.Y - AssociatedObject.Bounds.Top - _transformModifierY * _yScale) < 10)
                {
                    _dragSurface = DragSurface.Top;
                }
                else if (Math.Abs(_previous.Y - AssociatedObject.Bounds.Bottom - _transformModifierY * _yScale) < 10)
                {
                    _dragSurface = DragSurface.Bottom;
                }
                else
                {
                    _dragSurface = null;
                }

                // Moves act only while a TranslateTransform is present, so a press must come
                // first. Any other render transform is replaced here.
                if (AssociatedObject.RenderTransform is not TranslateTransform)
                {
                    AssociatedObject.RenderTransform = new TranslateTransform();
                }
                
            }
        }

        private void Parent_PointerMoved(object? sender, PointerEventArgs args)
        {
            if (AssociatedObject != null)
            {
                // The drag branch and the hover branch both work in parent coordinates, the same
                // space as _previous and the edge tests.
                var point = args.GetPosition(_parent);
                // With the left button held, the chosen surface is dragged. Otherwise only the
                // cursor is updated.
                if (args.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
                {
                    

                    if (AssociatedObject.RenderTransform is TranslateTransform mat)
                    {

                        // A null _dragSurface matches no case, so nothing is resized. The size
                        // fractions and _previous below are still updated.
                        switch(_dragSurface)
                        {
                            case DragSurface.Left:               
                                // Moving the left edge shifts the transform by the pointer delta
                                // and shrinks the width by the same amount, so the right edge
                                // stays put. The stored offset grows by the delta divided by
                                // _xScale. An edge that would pass the parent's left side is
                                // pinned there: a visible offset of 30 and a delta of -40 give
                                // -10, so mat.X becomes 0 and the width grows by 30.
                                if (_transformModifierX * _xScale  + point.X - _previous.X >= 0)
                                {
                                    mat.X += point.X - _previous.X;
                                    _transformModifierX +=  (point.X - _previous.X) / _xScale;
                                    AssociatedObject.Width -= point.X - _previous.X;
                                }
                                else
                                {
                                    mat.X = 0;
                                    AssociatedObject.Width += _transformModifierX * _xScale;
                                    _transformModifierX = 0;
                                }
                                break;

                            case DragSurface.Top:
                                // Same rule as the left edge, on the vertical axis against the
                                // parent's top.
                                if (_transformModifierY * _yScale + point.Y - _previous.Y >= 0)
                                {
                                    mat.Y += point.Y - _previous.Y;
                                    _transformModifierY += (point.Y - _previous.Y) / _yScale;
                                    AssociatedObject.Height -= point.Y - _previous.Y;
                                }
                                else
                                {
                                    mat.Y = 0;
                                    AssociatedObject.Height += _transformModifierY * _yScale;
                                    _transformModifierY = 0;
                                }
                                break;

                            case DragSurface.Right:
                                // The right edge follows the delta while its visible position
                                // after the move stays inside the parent width. Otherwise the
                                // width is set so the edge lands exactly on the parent's right
                                // side.
                                if (_parent.Width > AssociatedObject.Bounds.Right + _transformModifierX * _xScale + point.X - _previous.X)
                                {
                                    AssociatedObject.Width += point.X - _previous.X;
                                }
                                else
                                {
                                    AssociatedObject.Width = _parent.Width - _transformModifierX * _xScale;
                                }
                                break;

                            // Same rule as the right edge, vertically against the parent height.
                            case DragSurface.Bottom:
                                if (_parent.Height > AssociatedObject.Bounds.Bottom + _transformModifierY * _yScale + point.Y - _previous.Y)
                                {
                                    AssociatedObject.Height += point.Y - _previous.Y;
                                }
                                else
                                {
                                    AssociatedObject.Height = _parent.Height - _transformModifierY * _yScale;
                                }
                                break;

                            // Each corner combines the two matching edge rules, and each axis is
                            // clamped on its own.
                            case DragSurface.TopLeft:
                                if (_transformModifierX * _xScale + point.X - _previous.X >= 0)
                                {
                                    mat.X += point.X - _previous.X;
                                    _transformModifierX +=  (point.X - _previous.X) / _xScale;
                                    AssociatedObject.Width -= point.X - _previous.X;
                                }
                                else
                                {
                                    mat.X = 0;
                                    AssociatedObject.Width += _transformModifierX * _xScale;
                                    _transformModifierX = 0;
                                }

                                if (_transformModifierY * _yScale + point.Y - _previous.Y >= 0)
                                {
                                    mat.Y += point.Y - _previous.Y;
                                    _transformModifierY += (point.Y - _previous.Y) / _yScale;
                                    AssociatedObject.Height -= point.Y - _previous.Y;
                                }
                                else
                                {
                                    mat.Y = 0;
                                    AssociatedObject.Height += _transformModifierY * _yScale;
                                    _transformModifierY = 0;
                                }
                                break;

                            case DragSurface.TopRight:
                                if (_parent.Width > AssociatedObject.Bounds.Right + _transformModifierX * _xScale + point.X - _previous.X)
                                {
                                    AssociatedObject.Width += point.X - _previous.X;
                                }
                                else
                                {
                                    AssociatedObject.Width = _parent.Width - _transformModifierX * _xScale;
                                }
                                
                                if (_transformModifierY * _yScale + point.Y - _previous.Y >= 0)
                                {
                                    mat.Y += point.Y - _previous.Y;
                                    _transformModifierY += (point.Y - _previous.Y) / _yScale;
                                    AssociatedObject.Height -= point.Y - _previous.Y;
                                }
                                else
                                {
                                    mat.Y = 0;
                                    AssociatedObject.Height += _transformModifierY * _yScale;
                                    _transformModifierY = 0;
                                }
                                break;

                            case DragSurface.BottomRight:
                                if (_parent.Width > AssociatedObject.Bounds.Right + _transformModifierX * _xScale + point.X - _previous.X)
                                {
                                    AssociatedObject.Width += point.X - _previous.X;
                                }
                                else
                                {
                                    AssociatedObject.Width = _parent.Width - _transformModifierX * _xScale;
                                }

                                if (_parent.Height > AssociatedObject.Bounds.Bottom + _transformModifierY * _yScale + point.Y - _previous.Y)
                                {
                                    AssociatedObject.Height += point.Y - _previous.Y;
                                }
                                else
                                {
                                    AssociatedObject.Height = _parent.Height - _transformModifierY * _yScale;
                                }
                                break;

                            case DragSurface.BottomLeft:
                                if (_parent.Height > AssociatedObject.Bounds.Bottom + _transformModifierY * _yScale + point.Y - _previous.Y)
                                {
                                    AssociatedObject.Height += point.Y - _previous.Y;
                                }
                                else
                                {
                                    AssociatedObject.Height = _parent.Height - _transformModifierY * _yScale;
                                }

                                if (_transformModifierX * _xScale + point.X - _previous.X >= 0)
                                {
                                    mat.X += point.X - _previous.X;
                                    _transformModifierX +=  (point.X - _previous.X) / _xScale;
                                    AssociatedObject.Width -= point.X - _previous.X;
                                }
                                else
                                {
                                    mat.X = 0;
                                    AssociatedObject.Width += _transformModifierX * _xScale;
                                    _transformModifierX = 0;
                                }
                                break;
                        }

                        // Keeping sizes as fractions of the parent lets DockPanelPositionChanged
                        // preserve them when the parent resizes.
                        _widthScale = AssociatedObject.Width / _parent.Width;
                        _heightScale = AssociatedObject.Height / _parent.Height;

                        // Each step is relative to the last applied one, so _previous advances
                        // only here, after a step was applied to the transform.
                        _previous = point;
                    }

                }
                else
                {
                    // Hover uses the same 10-unit tests in the same order as a press, so the
                    // cursor shows the surface that a press at this point would pick.
                    if (Math.Abs(point.X - AssociatedObject.Bounds.Left - _transformModifierX * _xScale) < 10)
                    {
                        if (Math.Abs(point.Y - AssociatedObject.Bounds.Top - _transformModifierY * _yScale) < 10)
                        {
                            AssociatedObject.Cursor = new Cursor(StandardCursorType.TopLeftCorner);
                        }
                        else if (Math.Abs(point.Y - AssociatedObject.Bounds.Bottom - _transformModifierY * _yScale) < 10)
                        {
                            AssociatedObject.Cursor = new Cursor(StandardCursorType.BottomLeftCorner);
                        }
                        else
                        {
                            AssociatedObject.Cursor = new Cursor(StandardCursorType.LeftSide);
                        }
                    }
                    else if (Math.Abs(point.X - AssociatedObject.Bounds.Right - _transformModifierX * _xScale) < 10)
                    {
                        if (Math.Abs(point.Y - AssociatedObject.Bounds.Top - _transformModifierY * _yScale) < 10)
                        {
                            AssociatedObject.Cursor = new Cursor(StandardCursorType.TopRightCorner);
                        }
                        else if (Math.Abs(point.Y - AssociatedObject.Bounds.Bottom - _transformModifierY * _yScale) < 10)
                        {
                            AssociatedObject.Cursor = new Cursor(StandardCursorType.BottomRightCorner);
                        }
                        else
                        {
                            AssociatedObject.Cursor = new Cursor(StandardCursorType.RightSide);
                        }
                    }
                    else if(Math.Abs(point.Y - AssociatedObject.Bounds.Top - _transformModifierY * _yScale) < 10)
                    {
                        AssociatedObject.Cursor = new Cursor(StandardCursorType.TopSide);
                    }
                    else if (Math.Abs(point.Y - AssociatedObject.Bounds.Bottom - _transformModifierY * _yScale) < 10)
                    {
                        AssociatedObject.Cursor = new Cursor(StandardCursorType.BottomSide);
                    }
                    else
                    {
                        AssociatedObject.Cursor = new Cursor(StandardCursorType.Arrow);
                    }
                }
            }
        }

        private void Parent_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
        }

        
    }
}
