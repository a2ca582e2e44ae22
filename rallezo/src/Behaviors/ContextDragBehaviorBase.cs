/*
 * Starts a drag from a control when the left button is pressed on its background and the pointer
 * then moves past a threshold, carrying the control's context object. A press records the start
 * point and the press event and arms two flags: _captured marks the press as accepted here, and
 * _lock lets exactly one drag start from it. The first move past the threshold clears _lock, calls
 * OnBeforeDragDrop, awaits DoDragDrop and then calls OnAfterDragDrop. Release, capture loss and
 * Escape disarm the press. DoDragDrop parks the context in DragDropContextStore and sends only the
 * returned key in the drag data.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using System;
using System.Threading.Tasks;

namespace rallezo.Behaviors;

/// <summary>
/// Represents the base class for behaviors that implement context-aware drag-and-drop functionality for UI controls.
/// </summary>
/// <remarks>Inherit from this class to add dependency properties and event handling for drag-and-drop
/// operations to a control. This base class manages the lifecycle of drag-and-drop events,
/// including attaching to the visual tree, handling pointer events, and supporting context-based interactions.
/// Derived classes must implement logic for pre-drag and post-drag processing. This class is intended for use with
/// Avalonia UI controls and supports dependency property binding for drag thresholds and context.</remarks>
public abstract class ContextDragBehaviorBase : StyledElementBehavior<Control>
{
    #region Dependency Properties

    /// <summary>
    /// Defines the Context dependency property, which enables binding a context object to the associated UI control.
    /// </summary>
    public static readonly
        StyledProperty<object?> ContextProperty =
        AvaloniaProperty.Register<ContextDragBehaviorBase, object?>(nameof(Context));

    /// <summary>
    /// Gets or sets the value that defines the horizontal distance in pixels that a pointer must move before a drag
    /// operation is initiated.
    /// </summary>
    public static readonly
        StyledProperty<double> HorizontalDragThresholdProperty =
        AvaloniaProperty.Register<ContextDragBehaviorBase, double>(nameof(HorizontalDragThreshold), 3.0);

    /// <summary>
    /// Gets or sets the threshold, in pixels, that a pointer must move vertically before a drag operation is
    /// initiated.
    /// </summary>
    public static readonly
        StyledProperty<double> VerticalDragThresholdProperty =
        AvaloniaProperty.Register<ContextDragBehaviorBase, double>(nameof(VerticalDragThreshold), 3.0);

    /// <summary>
    /// Gets or sets the context object representing the data or state passed for drag operations.
    /// </summary>
    public object? Context
    {
        get => GetValue(ContextProperty);
        set => SetValue(ContextProperty, value);
    }

    /// <summary>
    /// Gets or sets the threshold, in pixels, that a pointer must move horizontally before a drag operation is
    /// initiated.
    /// </summary>
    public double HorizontalDragThreshold
    {
        get => GetValue(HorizontalDragThresholdProperty);
        set => SetValue(HorizontalDragThresholdProperty, value);
    }

    /// <summary>
    /// Gets or sets the threshold, in pixels, that a pointer must move vertically to initiate a drag operation.
    /// </summary>
    /// <remarks>Adjust this value to customize the sensitivity of drag initiation within the container.
    /// Increasing the threshold reduces the likelihood of accidental drags from minor pointer movements.</remarks>
    public double VerticalDragThreshold
    {
        get => GetValue(VerticalDragThresholdProperty);
        set => SetValue(VerticalDragThresholdProperty, value);
    }
    #endregion

    /// <summary>
    /// Press position relative to the top level; each move is measured against the same reference.
    /// </summary>
    private Point _dragStartPoint;

    /// <summary>
    /// The accepted press event, which is also handed to DoDragDropAsync and to both callbacks, and
    /// whose key modifiers pick the drag effect; null means no press is armed.
    /// </summary>
    private PointerPressedEventArgs? _triggerEvent;

    /// <summary>
    /// True from a press until the first move past the threshold, so one press can start only one
    /// drag.
    /// </summary>
    private bool _lock;
    /// <summary>
    /// Marks that the current press was accepted here; a release disarms only while it is set.
    /// </summary>
    private bool _captured;

    /// <summary>
    /// This handler is called before the drag-drop operation starts
    /// </summary>
    protected abstract void OnBeforeDragDrop(object? sender, PointerEventArgs e, object? context);

    /// <summary>
    ///This handler is called after the drag-drop operation has completed
    /// </summary>
    protected abstract void OnAfterDragDrop(object? sender, PointerEventArgs e, object? context);

    /// <summary>
    /// Dispatches the operating system's drag and drop loop using the pointer state this behavior captured on press.
    /// </summary>
    private async Task DoDragDrop(PointerPressedEventArgs triggerEvent, object? value)
    {
        var data = new DataTransfer();

        // The store keeps the object and returns a key, and only that key travels in the
        // DataTransfer under the shared context format; with a null key no item is added.
        var contextKey = DragDropContextStore.Add(value);
        if (contextKey != null)
        {
            data.Add(DataTransferItem.Create(ContextDropBehaviorBase.ContextDataTransferFormat, contextKey));
        }

        // Modifiers held at the press, not at the move, pick the effect, checked in the order Alt,
        // Shift, Control: Alt gives Link, Shift or no modifier gives Move, and Control alone gives
        // Copy. For example, Control+Shift gives Move because Shift is checked first.
        var effects = DragDropEffects.None;
        if (triggerEvent.KeyModifiers.HasFlag(KeyModifiers.Alt))
        {
            effects |= DragDropEffects.Link;
        }
        else if (triggerEvent.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            effects |= DragDropEffects.Move;
        }
        else if (triggerEvent.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            effects |= DragDropEffects.Copy;
        }
        else
        {
            effects |= DragDropEffects.Move;
        }

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the after callback runs
            // back on the UI thread.
            await Avalonia.Input.DragDrop.DoDragDropAsync(triggerEvent, data, effects).ConfigureAwait(true);
        }
        finally
        {
            // Removing the key in finally frees the stored context even when the drag loop throws.
            DragDropContextStore.Remove(contextKey);
        }
    }

    /// <summary>
    /// Disarms the press; callers clear _captured themselves.
    /// </summary>
    private void Released()
    {
        _triggerEvent = null;
        _lock = false;
    }

    protected override void OnAttachedToVisualTree()
    {
        // Tunnel in BOTH strategies so the behavior observes row presses even when
        // the inner content (e.g. the conversion combo) consumed the event in bubble.
        AssociatedObject?.AddHandler(InputElement.PointerPressedEvent, AssociatedObject_PointerPressed, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
        AssociatedObject?.AddHandler(InputElement.PointerReleasedEvent, AssociatedObject_PointerReleased, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
        AssociatedObject?.AddHandler(InputElement.PointerMovedEvent, AssociatedObject_PointerMoved, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
        AssociatedObject?.AddHandler(InputElement.PointerCaptureLostEvent, AssociatedObject_CaptureLost, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
        AssociatedObject?.AddHandler(InputElement.KeyDownEvent, AssociatedObject_KeyDown, RoutingStrategies.Tunnel);
    }

    protected override void OnDetachedFromVisualTree()
    {
        AssociatedObject?.RemoveHandler(InputElement.PointerPressedEvent, AssociatedObject_PointerPressed);
        AssociatedObject?.RemoveHandler(InputElement.PointerReleasedEvent, AssociatedObject_PointerReleased);
        AssociatedObject?.RemoveHandler(InputElement.PointerMovedEvent, AssociatedObject_PointerMoved);
        AssociatedObject?.RemoveHandler(InputElement.PointerCaptureLostEvent, AssociatedObject_CaptureLost);
        AssociatedObject?.RemoveHandler(InputElement.KeyDownEvent, AssociatedObject_KeyDown);
    }

    /// <summary>
    /// On pointer pressed,record the position
    /// </summary>
    private void AssociatedObject_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var props = e.GetCurrentPoint(AssociatedObject).Properties;
        // IsEnabled is the behavior's own enabled state, so a disabled behavior never arms a drag.
        if (props.IsLeftButtonPressed && IsEnabled)
        {
            var source = e.Source as Control;
            // Only presses whose source shares the associated control's DataContext arm a drag, so
            // content bound to other data does not start one.
            if (source is not null && AssociatedObject?.DataContext == source.DataContext)
            {
                // Leave real interactive controls alone so combo boxes, text boxes, buttons, etc.
                // still receive the user's input instead of being treated as drag grips.
                if (IsInteractiveSource(source))
                {
                    return;
                }

                // Without Control, Shift or Meta, a press on an already selected item is marked
                // handled, so later handlers that skip handled events do not process it; with a
                // modifier the press passes on unchanged.
                var isModifying = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Shift | KeyModifiers.Meta)) != 0;
                if (!isModifying)
                {
                    // The ISelectable is taken from the source, then its parent, then the nearest
                    // logical ancestor.
                    var selectable = source as ISelectable
                                     ?? source.Parent as ISelectable
                                     ?? source.FindLogicalAncestorOfType<ISelectable>();
                    if (selectable?.IsSelected == true)
                    {
                        e.Handled = true;
                    }
                }

                // The press is armed whether or not the item is selected; the handled flag only
                // affects other handlers.
                _dragStartPoint = e.GetPosition(null);
                _triggerEvent = e;
                _lock = true;
                _captured = true;
                return;
            }
        }
        // A press that arms nothing is set back to unhandled, even if an earlier handler had
        // marked it handled.
        e.Handled = false;
    }

    /// <summary>
    /// Returns true when the pressed control is (or lives inside) a real interactive editor control.
    /// Drag only starts from the row background itself; child editors keep focus and receive input.
    /// </summary>
    private static bool IsInteractiveSource(Control source)
    {
        // A source counts as interactive when one of these control types is among its visual
        // ancestors.
        return source.FindAncestorOfType<Button>() is not null
               || source.FindAncestorOfType<ToggleButton>() is not null
               || source.FindAncestorOfType<TextBox>() is not null
               || source.FindAncestorOfType<ComboBox>() is not null
               || source.FindAncestorOfType<Slider>() is not null
               || source.FindAncestorOfType<NumericUpDown>() is not null
               || source.FindAncestorOfType<DatePicker>() is not null
               || source.FindAncestorOfType<CheckBox>() is not null
               || source.FindAncestorOfType<rallezo.Controls.IconPicker>() is not null;
    }

    /// <summary>
    /// On pointer released,clear the trigger event
    /// </summary>
    private void AssociatedObject_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Only a left release after an armed press disarms it, but any release clears _captured,
        // so no later move can start a drag until the next press.
        if (_captured && e.InitialPressMouseButton == MouseButton.Left && _triggerEvent is not null)
        {
            Released();
        }
        _captured = false;
    }

    /// <summary>
    /// On pointer moved,cope with the logic
    /// </summary>
    private async void AssociatedObject_PointerMoved(object? sender, PointerEventArgs e)
    {
        var props = e.GetCurrentPoint(AssociatedObject).Properties;
        // A move starts a drag only while the press is accepted here, the left button is still
        // down, the behavior is enabled and the press event is kept.
        if (_captured && props.IsLeftButtonPressed && IsEnabled && _triggerEvent is not null)
        {
            var currentPos = e.GetPosition(null);
            // Each axis is tested on its own against its threshold; for example, with thresholds
            // 3, start (100, 100) and pointer (102, 104), X moved 2, which is within, but Y moved
            // 4, which exceeds it, so the drag starts.
            var delta = _dragStartPoint - currentPos;
            var horizontalMin = HorizontalDragThreshold;
            var verticalMin = VerticalDragThreshold;
            if (Math.Abs(delta.X) > horizontalMin || Math.Abs(delta.Y) > verticalMin)
            {
                // Clearing _lock before the await means moves that arrive while the drag loop runs
                // return here instead of starting a second drag.
                if (_lock)
                {
                    _lock = false;
                }
                else
                {
                    return;
                }

                // An explicit Context takes priority over the associated control's DataContext.
                var context = Context ?? AssociatedObject?.DataContext;
                var triggerEvent = _triggerEvent;

                OnBeforeDragDrop(sender, triggerEvent, context);
                await DoDragDrop(triggerEvent, context);
                OnAfterDragDrop(sender, triggerEvent, context);
                // Clearing the press event after the drag ends means further moves with the button
                // still down do nothing until a new press.
                _triggerEvent = null;
            }
        }
    }

    /// <summary>
    /// On capture lost,clear the trigger event
    /// </summary>
    private void AssociatedObject_CaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // Losing capture disarms the press the same way a release does.
        Released();
        _captured = false;
    }

    /// <summary>
    /// On escape key pressed,clear the trigger event
    /// </summary>
    private void AssociatedObject_KeyDown(object? sender, KeyEventArgs e)
    {
        // Escape disarms a pending press, so moving afterwards starts no drag.
        if (e.Key == Key.Escape)
        {
            Released();
            _captured = false;
        }
    }
}
