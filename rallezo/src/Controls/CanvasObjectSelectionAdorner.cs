/*
 * Draws dashed guide lines from a selected, visible rectangle canvas object to the edges of this
 * control, on the sides named by the object's position anchor. It finds where the object is drawn
 * by asking the ItemsControl for the container presenting it, then watches the object's geometry,
 * the presenter's child, that child's RenderTransform and, for a TranslateTransform, its X and Y.
 * Every change calls InvalidateVisual, so Render always recomputes from current values.
 * Subscriptions are rebuilt when CanvasObject changes, and again when the ItemsControl prepares a
 * container, which covers containers created or recycled later.
 */
using System;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Media;
using DynamicData;
using ReactiveUI;
using ReactiveUI.Avalonia;
using rallezo.Domain.Entities;
using rallezo.ViewModels.Editor;
using Avalonia.VisualTree;
using ReactiveUI;
using rallezo.Domain.Entities;
using System;

namespace rallezo.Controls;

public class CanvasObjectSelectionAdorner : Control
{
    /// <summary>
    /// The object whose guides are drawn; each change runs OnCanvasObjectChanged, which replaces
    /// all subscriptions.
    /// </summary>
    public static readonly StyledProperty<ICanvasObject> CanvasObjectProperty = AvaloniaProperty.Register<CanvasObjectSelectionAdorner, ICanvasObject>(
            "CanvasObject");

    /// <summary>
    /// Hosts the canvas items and is searched for the container presenting CanvasObject.
    /// </summary>
    public static readonly StyledProperty<ItemsControl> CanvasItemsControlProperty = AvaloniaProperty.Register<
        CanvasObjectSelectionAdorner, ItemsControl>("CanvasItemsControl");

    /// <summary>
    /// Watches the rectangle object's geometry, anchor, visibility and selection.
    /// </summary>
    private IDisposable? _canvasPropertySubscription;
    /// <summary>
    /// Watches X and Y of the current TranslateTransform and is replaced whenever the transform
    /// changes.
    /// </summary>
    private IDisposable? _transformInternalSubscription;
    private IDisposable? _transformSubscription;
    private IDisposable? _childSubscription;
    /// <summary>
    /// Kept so the ContainerPrepared handler can be detached from the previous control when
    /// CanvasItemsControl changes.
    /// </summary>
    private ItemsControl? _observedItemsControl;

    public ICanvasObject? CanvasObject
    {
        get => GetValue(CanvasObjectProperty);
        set => SetValue(CanvasObjectProperty, value);
    }

    public ItemsControl? CanvasItemsControl
    {
        get => GetValue(CanvasItemsControlProperty);
        set => SetValue(CanvasItemsControlProperty, value);
    }

    static CanvasObjectSelectionAdorner()
    {
        // Class handlers are registered once for the type and run for the instance whose property
        // changed.
        CanvasObjectProperty.Changed.AddClassHandler<CanvasObjectSelectionAdorner>((sender, e) => sender.OnCanvasObjectChanged(sender, e));
        CanvasItemsControlProperty.Changed.AddClassHandler<CanvasObjectSelectionAdorner>((sender, e) => sender.OnCanvasItemsControlChanged());
    }

    public CanvasObjectSelectionAdorner()
    {
    }

    private void OnCanvasObjectChanged(CanvasObjectSelectionAdorner sender, AvaloniaPropertyChangedEventArgs e)
    {
        // All four are disposed first so the previous object's presenter and transforms stop
        // triggering redraws.
        _canvasPropertySubscription?.Dispose();
        _transformSubscription?.Dispose();
        _transformInternalSubscription?.Dispose();
        _childSubscription?.Dispose();

        // Listen for property changes on the canvas object to trigger re-rendering
        if (CanvasObject is RectangleSelectingCanvasObject rectangleObject)
        {
            // Each listed property feeds Render: position and size give the bounds, PositionAnchor
            // picks the line ends, and IsVisible and IsSelected decide whether anything is drawn.
            // Notifications are moved to the main thread scheduler before InvalidateVisual runs.
            _canvasPropertySubscription = rectangleObject
                .WhenAnyValue(x => x.X, x => x.Y, x => x.Width, x => x.Height, x => x.PositionAnchor, x => x.IsVisible, x => x.IsSelected)
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(_ => InvalidateVisual());
        }

        // Listen for RenderTransform changes on the content control
        var containerPresenter = GetContentPresenterForCanvasObject(CanvasObject);
        // The presenter is null when no container exists yet for the object;
        // ItemsControlContainerPrepared retries once containers are prepared.
        if (containerPresenter != null)
        {
            // GetObservable emits the current Child on subscribe, so an existing child is hooked
            // at once and each later replacement re-targets the transform subscription.
            _childSubscription = containerPresenter.GetObservable(ContentPresenter.ChildProperty).Subscribe(control =>
            {
                if (control != null)
                {
                    _transformSubscription?.Dispose();
                    _transformSubscription = control.GetObservable(Visual.RenderTransformProperty)
                        .Subscribe(renderTransform =>
                        {
                            ObserveInternalTransformProperties(renderTransform);
                            InvalidateVisual();
                        });
                        
                    ObserveInternalTransformProperties(control.RenderTransform);
                }
                InvalidateVisual();
            });
        }


        // Runs even without a presenter, so clearing CanvasObject or setting a non-rectangle
        // object erases earlier guides.
        InvalidateVisual();
    }

    private void ObserveInternalTransformProperties(ITransform? transform)
    {
        // Only one transform's X and Y are watched at a time; other transform types are tracked
        // only by replacement through RenderTransform.
        _transformInternalSubscription?.Dispose();

        if (transform is TranslateTransform translateTransform)
        {
            _transformInternalSubscription = translateTransform.WhenAnyValue(t => t.X, t => t.Y)
                .Subscribe(_ => InvalidateVisual());
        }
    }

    private void OnCanvasItemsControlChanged()
    {
        var items = CanvasItemsControl;
        // Detaching the old handler stops reactions to the previous control and keeps its event
        // from holding a reference to this adorner.
        if (_observedItemsControl != null)
        {
            _observedItemsControl.ContainerPrepared -= ItemsControlContainerPrepared;
        }
        _observedItemsControl = items;
        if (items != null)
        {
            // Listen for container preparation to detect RenderTransform changes
            items.ContainerPrepared += ItemsControlContainerPrepared;
        }
        InvalidateVisual();
    }

    /// <summary>
    /// Fires for any prepared container, not only CanvasObject's, so the presenter is looked up
    /// again each time; the existing child subscription is kept when none is found.
    /// </summary>
    private void ItemsControlContainerPrepared(object? sender, ContainerPreparedEventArgs args)
    {
        var containerPresenter = GetContentPresenterForCanvasObject(CanvasObject);
        // Update subscription when container is prepared (or recycled)
        if (containerPresenter != null)
        {
            _childSubscription?.Dispose();
            _childSubscription = containerPresenter.GetObservable(ContentPresenter.ChildProperty).Subscribe(control =>
            {
                if (control != null)
                {
                    _transformSubscription?.Dispose();
                    _transformSubscription = control.GetObservable(Visual.RenderTransformProperty)
                        .Subscribe(renderTransform =>
                        {
                            ObserveInternalTransformProperties(renderTransform);
                            InvalidateVisual();
                        });
                        
                    ObserveInternalTransformProperties(control.RenderTransform);
                }
                InvalidateVisual();
            });
        }
        InvalidateVisual();
    }

    private ContentPresenter? GetContentPresenterForCanvasObject(ICanvasObject? canvasObject)
    {
        // Without a control or an object there is nothing to look up, and callers then draw or
        // subscribe nothing.
        if (CanvasItemsControl == null || canvasObject == null)
        {
            return null;
        }

        var container = CanvasItemsControl.ContainerFromItem(canvasObject);
        // Requires the container's DataContext to be this same object, which rejects a container
        // that now holds another item.
        if (container?.DataContext == canvasObject)
        {
            if (container is ContentPresenter contentPresenter)
            {
                return contentPresenter;
            }
        }

        return null;
    }

    /// <summary>
    /// Starts from the model's X, Y, Width and Height, then maps them through the child's transform
    /// matrix to an axis-aligned box. Example: (10, 20, 100×50) with a TranslateTransform of (5, 0)
    /// gives (15, 20, 100×50).
    /// </summary>
    private Rect GetTransformedBounds(Control control, RectangleSelectingCanvasObject canvasObject)
    {
        var bounds = new Rect(
            new Point(canvasObject.X, canvasObject.Y),
            new Size(canvasObject.Width, canvasObject.Height));

        if (control.RenderTransform != null)
        {
            bounds = bounds.TransformToAABB(control.RenderTransform.Value);
        }

        return bounds;
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        // Nothing is drawn unless the object is a rectangle object that is both selected and
        // visible.
        if (CanvasObject is not RectangleSelectingCanvasObject rectangleObject || !rectangleObject.IsSelected || !rectangleObject.IsVisible)
        {
            return;
        }

        var containerPresenter = GetContentPresenterForCanvasObject(rectangleObject);
        if (containerPresenter?.Child is not Control contentControl)
        {
            return;
        }

        // Gray dashed pen
        var pen = new Pen(Brushes.Gray, 1, new DashStyle(new[] { 4.0, 2.0 }, 0));

        var bounds = GetTransformedBounds(contentControl, rectangleObject);

        // A 4-unit gap separates the lines from the object. Example: bounds (15, 20, 100×50) give
        // left 11, right 119, top 16, bottom 74, centerX 65, centerY 45.
        double left = bounds.Left - 4;
        double centerX = bounds.Center.X;
        double right = bounds.Right + 4;
        double top = bounds.Top - 4;
        double centerY = bounds.Center.Y;
        double bottom = bounds.Bottom + 4;

        // X axis line
        context.DrawLine(pen,
            new Point(GetHorizontalX(rectangleObject.PositionAnchor, 0, centerX, right), centerY),
            new Point(GetHorizontalX(rectangleObject.PositionAnchor, left, centerX, Width), centerY));

        // Y axis line
        context.DrawLine(pen,
            new Point(centerX, GetVerticalY(rectangleObject.PositionAnchor, 0, centerY, bottom)),
            new Point(centerX, GetVerticalY(rectangleObject.PositionAnchor, top, centerY, Height)));
    }

    /// <summary>
    /// Maps the anchor's column to one of the three x values; an anchor outside the nine cases
    /// returns 0.
    /// </summary>
    private double GetHorizontalX(PageLocation anchorType, double leftX, double centerX, double rightX)
    {
        return anchorType switch
        {
            // LeftCenter, TopLeft, BottomLeft
            PageLocation.LeftCenter or PageLocation.TopLeft or PageLocation.BottomLeft => leftX,
            // Center, TopCenter, BottomCenter
            PageLocation.Center or PageLocation.TopCenter or PageLocation.BottomCenter => centerX,
            // RightCenter, TopRight, BottomRight
            PageLocation.RightCenter or PageLocation.TopRight or PageLocation.BottomRight => rightX,
            _ => 0
        };
    }

    /// <summary>
    /// Maps the anchor's row to one of the three y values; an anchor outside the nine cases returns
    /// 0.
    /// </summary>
    private double GetVerticalY(PageLocation anchorType, double topY, double centerY, double bottomY)
    {
        return anchorType switch
        {
            // TopLeft, TopCenter, TopRight
            PageLocation.TopLeft or PageLocation.TopCenter or PageLocation.TopRight => topY,
            // LeftCenter, Center, RightCenter
            PageLocation.LeftCenter or PageLocation.Center or PageLocation.RightCenter => centerY,
            // BottomLeft, BottomCenter, BottomRight
            PageLocation.BottomLeft or PageLocation.BottomCenter or PageLocation.BottomRight => bottomY,
            _ => 0
        };
    }
}
