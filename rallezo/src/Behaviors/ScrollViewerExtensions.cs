/*
 * Replaces a ScrollViewer's wheel scrolling with a fixed step scaled by the attached ScrollSpeed
 * value, and scrolls sideways while Shift is held. Setting the value hooks a wheel handler on the
 * ScrollViewer. That handler reads the current speed on every wheel event, so later changes to the
 * speed take effect at once.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace rallezo.Behaviors;

public static class ScrollViewerExtensions
{
    public static readonly AttachedProperty<double> ScrollSpeedProperty =
        AvaloniaProperty.RegisterAttached<ScrollViewer, Control, double>("ScrollSpeed", 3.0);

    static ScrollViewerExtensions() =>
        ScrollSpeedProperty.Changed.AddClassHandler<Interactive>(HandleScrollSpeedChanged);

    private static void HandleScrollSpeedChanged(
        Interactive interactElem,
        AvaloniaPropertyChangedEventArgs args)
    {
        if (args.Sender is ScrollViewer sv)
        {
            // Passing true makes this handler run even when an earlier handler has already marked
            // the event handled. The hook is only made when the value is set, because the default
            // of 3.0 raises no change, so a viewer left at the default keeps its normal scrolling.
            sv.RemoveHandler(InputElement.PointerWheelChangedEvent, OnPointerWheelChanged);
            sv.AddHandler(
                InputElement.PointerWheelChangedEvent,
                OnPointerWheelChanged,
                RoutingStrategies.Direct | RoutingStrategies.Bubble,
                true);
        }
    }

    public static double GetScrollSpeed(AvaloniaObject element) => element.GetValue(ScrollSpeedProperty);

    public static void SetScrollSpeed(AvaloniaObject element, double value) => element.SetValue(ScrollSpeedProperty, value);

    private static void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        if (sender is ScrollViewer scrollViewer)
        {
            var speed = GetScrollSpeed(scrollViewer);
            // One notch up gives a Delta.Y of 1. At speed 3, the offset then drops by 3 toward the
            // top, or toward the left with Shift.
            var delta = e.Delta.Y;
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                scrollViewer.Offset = new Vector(scrollViewer.Offset.X - delta * speed, scrollViewer.Offset.Y);
            }
            else
            {
                scrollViewer.Offset = new Vector(scrollViewer.Offset.X, scrollViewer.Offset.Y - delta * speed);
            }
            // Marking the event handled keeps handlers further along the route that skip handled
            // events from scrolling a second time.
            e.Handled = true;
        }
    }
}
