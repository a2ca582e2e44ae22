/*
 * Adds an attached ScrollSpeed value for ScrollViewer. Once it is set, the mouse wheel moves that
 * viewer's offset by the wheel delta times the speed, and moves it sideways when Shift is held.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace rallezo.Behaviors;

public static class ScrollViewerExtensions
    {
        /// <summary>
        /// Defaults to 3. The handler is attached only when the value changes, so a viewer that
        /// never has it set keeps its normal wheel handling.
        /// </summary>
        public static readonly AttachedProperty<double> ScrollSpeedProperty =
            AvaloniaProperty.RegisterAttached<ScrollViewer, Control, double>("ScrollSpeed", 3);

        static ScrollViewerExtensions()
        {
            // Each time the value changes on a ScrollViewer, its wheel handler is attached once.
            ScrollSpeedProperty.Changed.AddClassHandler<Interactive>(HandleScrollSpeedChanged);
        }

        private static void HandleScrollSpeedChanged(Interactive interactElem, AvaloniaPropertyChangedEventArgs args)
        {
            Control e = (Control)args.Sender;

            if (e is ScrollViewer sv)
            {
                // Removing before adding keeps at most one handler per viewer when the value is
                // changed again.
                sv.RemoveHandler(InputElement.PointerWheelChangedEvent, OnPointerWheelChanged);
                // Tunnel routing with handledEventsToo lets this run before the viewer's own wheel
                // handling, even for events a child has already handled.
                sv.AddHandler(InputElement.PointerWheelChangedEvent,
                    OnPointerWheelChanged, RoutingStrategies.Tunnel,
                    handledEventsToo: true);
            }
        }

        public static double GetScrollSpeed(AvaloniaObject element)
        {
            return element.GetValue(ScrollSpeedProperty);
        }

        public static void SetScrollSpeed(AvaloniaObject element, double value)
        {
            element.SetValue(ScrollSpeedProperty, value);
        }

        private static void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
        {
            if (sender is ScrollViewer scrollViewer)
            {
                // Events coming from inside a nested ScrollViewer are left to that viewer.
                if (e.Source is Visual source && source.FindAncestorOfType<ScrollViewer>(true) != scrollViewer)
                    return;
                double scrollSpeed = GetScrollSpeed(scrollViewer);
                double wheelDelta = e.Delta.Y;

                if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
                {
                    scrollViewer.Offset = new Vector(
                        scrollViewer.Offset.X - (wheelDelta * scrollSpeed),
                        scrollViewer.Offset.Y);
                }
                else
                {
                    // Example: speed 3 and wheel delta 1 take 3 off the vertical offset, so the
                    // view scrolls up.
                    scrollViewer.Offset = new Vector(
                        scrollViewer.Offset.X,
                        scrollViewer.Offset.Y - (wheelDelta * scrollSpeed));
                }
                // Marked handled so the viewer's default wheel scrolling does not add to this
                // offset change.
                e.Handled = true;
            }
        }
    }
