/*
 * Lets a row of chips be reordered by dragging with the left button or by moving the focused chip
 * with an arrow key plus Control (Command on macOS). The attached switch creates one drag instance
 * per control, which listens to pointer and key events on it. A press records an index; once the
 * pointer moves past the threshold the chip is captured and follows it by a render transform,
 * while the others slide to the places they would take. On release, or on a key move, the new
 * order goes to the data context's MoveItem, and every chip animates from where it was seen to its
 * new slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.VisualTree;
using rallezo.ViewModels;

namespace rallezo.Behaviors;

/// <summary>
/// Reorders chips by live drag. As long as the press doesn't move, it is just
/// a plain click on the chip in it; once it moves past a small threshold, the
/// chip comes off the row and the others slide aside until the open slot is
/// where the pointer is.
/// </summary>
public static class ReorderableChips
{
    /// <summary>
    /// Only a change to true does anything: it creates the drag instance the first time.
    /// </summary>
    public static readonly AttachedProperty<bool> IsReorderableProperty =
        AvaloniaProperty.RegisterAttached<ItemsControl, bool>("IsReorderable", typeof(ReorderableChips));

    /// <summary>
    /// Holds one drag instance per control without keeping the control alive; the instance lives as
    /// long as its control.
    /// </summary>
    private static readonly ConditionalWeakTable<ItemsControl, ReorderableChipsDrag> Drags = [];

    static ReorderableChips()
    {
        IsReorderableProperty.Changed.AddClassHandler<ItemsControl>((chips, e) =>
        {
            // The lookup keeps a second true from adding a duplicate, which Add would reject.
            if (e.NewValue is true && !Drags.TryGetValue(chips, out _))
            {
                Drags.Add(chips, new ReorderableChipsDrag(chips));
            }
        });
    }

    public static bool GetIsReorderable(ItemsControl chips) => chips.GetValue(IsReorderableProperty);

    public static void SetIsReorderable(ItemsControl chips, bool value) => chips.SetValue(IsReorderableProperty, value);
}

/// <summary>
/// The drag itself, as its own little instance. The chips are moved by a
/// <c>RenderTransform</c> and slide back to their rest by a <c>Transition</c>
/// before they are released; releasing them straight away would snap them.
/// </summary>
public sealed partial class ReorderableChipsDrag
{
    /// <summary>
    /// In panel units and checked per axis: moving 5 right and 5 down still counts as a click.
    /// </summary>
    private const double DragThreshold = 6;

    /// <summary>
    /// Used both as the transition length and as the delay before a chip's transform is cleared.
    /// </summary>
    private static readonly TimeSpan SlideDuration = TimeSpan.FromMilliseconds(160);

    /// <summary>
    /// Null means no press that could turn into a drag; set only when the press landed on a chip of
    /// a movable list.
    /// </summary>
    private int? _pressedIndex;
    private Avalonia.Point _pressedAt;

    private bool _dragging;
    private IPointer? _pointer;
    private int _place;
    private Avalonia.Point _grabOffset;
    /// <summary>
    /// Generation counter, bumped by each new drag or slide, so that timers from an older slide can
    /// tell they are stale and must not clear a chip's transform.
    /// </summary>
    private int _slides;

    private readonly ItemsControl _chips;

    public ReorderableChipsDrag(ItemsControl chips)
    {
        _chips = chips;

        // Tunnel and handled events too, so the press is recorded even when a button inside the
        // chip handles it.
        chips.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        chips.AddHandler(InputElement.PointerMovedEvent, OnPointerMoved, RoutingStrategies.Bubble, handledEventsToo: true);
        chips.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Bubble, handledEventsToo: true);
        // Losing capture mid-drag, for instance to another control, puts the chips back as if the
        // drag were cancelled.
        chips.AddHandler(InputElement.PointerCaptureLostEvent, (_, _) =>
        {
            if (_dragging)
            {
                CancelDrag();
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        chips.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    /// <summary>
    /// The row the chips lie in, so that they can be slid around in its own
    /// coordinates.
    /// </summary>
    private Visual Panel => (Visual?)_chips.ItemsPanelRoot ?? _chips;

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_dragging)
        {
            return;
        }

        _pressedIndex = null;

        // A drag needs the left button, at least two items, a data context that can move items,
        // and a source inside one of the chips.
        if (!e.GetCurrentPoint(_chips).Properties.IsLeftButtonPressed
            || _chips.ItemCount < 2
            || _chips.DataContext is not IMovableItems
            || IndexOf(e.Source as Visual) is not { } index)
        {
            return;
        }

        _pressedIndex = index;
        // Kept in panel coordinates, the same space as the chips' Bounds, so the grab offset can
        // be taken from it directly.
        _pressedAt = e.GetPosition(Panel);
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_pressedIndex is not { } pressed)
        {
            return;
        }

        var position = e.GetPosition(Panel);

        if (!_dragging)
        {
            if (Math.Abs(position.X - _pressedAt.X) < DragThreshold
                && Math.Abs(position.Y - _pressedAt.Y) < DragThreshold)
            {
                return;
            }

            // If the chip has no container the press is dropped, so further moves are ignored
            // until the next press.
            if (!BeginDrag(pressed, e.Pointer))
            {
                _pressedIndex = null;
                return;
            }
        }

        Update(position);
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A release without a drag is a plain click: the event is left unhandled so the chip still
        // receives it.
        if (_dragging is not true || _pressedIndex is not { } pressed)
        {
            _pressedIndex = null;
            return;
        }

        e.Handled = true;

        // The pressed index is taken before StopDrag, which clears it.
        var to = _place;

        StopDrag();

        // Dropped back on its own place: no MoveItem call, the chips just slide back to rest.
        if (to == pressed)
        {
            SlideAllHome();
            return;
        }

        Move(pressed, to);
    }

    /// <summary>
    /// A focusable element picked up the key and moved itself within the row;
    /// what moves here is the view-model's item.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (_dragging && e.Key == Key.Escape)
        {
            CancelDrag();
            e.Handled = true;
            return;
        }

        var modifier = OperatingSystem.IsMacOS()
            ? KeyModifiers.Meta
            : KeyModifiers.Control;

        // The modifiers must match exactly, so Control+Shift+Left does nothing here.
        if (_dragging
            || e.Key is not (Key.Left or Key.Right)
            || e.KeyModifiers != modifier
            || _chips.DataContext is not IMovableItems
            || IndexOf(e.Source as Visual) is not { } from
            || _chips.ContainerFromIndex(from) is not { } fromContainer)
        {
            return;
        }

        e.Handled = true;

        // With the key on chip 2, Left gives 1 and Right gives 3.
        var to = from + (e.Key == Key.Left ? -1 : 1);

        // At either end the key is still handled but nothing moves.
        if (to < 0 || to >= _chips.ItemCount)
        {
            return;
        }

        // Which focusable inside the chip had the key, so the same one can get focus again after
        // the move; -1 if the source isn't among them.
        var focused = Focusables(fromContainer).IndexOf(e.Source as InputElement);

        Move(from, to);

        // Move has already updated the layout, so the container at the target index now holds the
        // moved item.
        if (_chips.ContainerFromIndex(to) is { } toContainer
            && Focusables(toContainer) is { Count: > 0 } focusables)
        {
            focusables[Math.Clamp(focused, 0, focusables.Count - 1)].Focus(NavigationMethod.Tab);
        }
    }

    private bool BeginDrag(int pressed, IPointer pointer)
    {
        if (_chips.ContainerFromIndex(pressed) is not { } container)
        {
            return false;
        }

        // Where inside the chip it was grabbed: pressed at (50,10) on a chip at (40,0) gives
        // (10,10), which keeps that point under the pointer.
        _grabOffset = _pressedAt - container.Bounds.Position;
        _place = pressed;
        // Cancels any release still pending from an earlier slide.
        _slides++;

        pointer.Capture(_chips);

        _pointer = pointer;
        _dragging = true;

        _chips.Cursor = new Cursor(StandardCursorType.DragMove);
        // Tooltips are off while dragging; StopDrag clears the local value instead of setting it
        // back to true.
        ToolTip.SetServiceEnabled(_chips, false);

        return true;
    }

    private void StopDrag()
    {
        _dragging = false;
        _pressedIndex = null;

        // The flag is cleared first, so if releasing capture raises capture lost, that handler
        // finds no drag to cancel.
        _pointer?.Capture(null);
        _pointer = null;

        _chips.Cursor = null;
        _chips.ClearValue(ToolTip.ServiceEnabledProperty);
    }

    private void CancelDrag()
    {
        StopDrag();
        SlideAllHome();
    }

    /// <summary>
    /// Follows the chip with a transform while the others slide to the slots
    /// they would take if the chip were dropped right there.
    /// </summary>
    private void Update(Avalonia.Point position)
    {
        if (_pressedIndex is not { } pressed || Containers() is not { } containers)
        {
            return;
        }

        var container = containers[pressed];
        // The dragged chip's new top-left in panel coordinates.
        var index = position - _grabOffset;
        // The slot is picked by the chip's centre, not the pointer.
        var drop = PlaceFor(index + new Avalonia.Point(container.Bounds.Width / 2, container.Bounds.Height / 2), containers, pressed);

        _place = drop;

        var rest = Layout(Order(containers.Count, pressed, drop), containers);

        for (var i = 0; i < containers.Count; i++)
        {
            if (i != pressed)
            {
                // Each other chip is offset from its real layout position to where it would sit
                // with the chip dropped there.
                Slide(containers[i], rest[i] - containers[i].Bounds.Position);
            }
        }

        // No transition on the dragged chip, so it follows the pointer without lag, and it is
        // drawn above the rest.
        container.Transitions = null;
        container.RenderTransform = Translate(index - container.Bounds.Position);
        container.ZIndex = 1;
    }

    /// <summary>
    /// Of the places the chip could take, the one nearest the pointer — by the
    /// centre of the chip rather than where the pointer seized it.
    /// </summary>
    private int PlaceFor(Avalonia.Point centre, List<Control> containers, int from)
    {
        var size = containers[from].Bounds.Size;
        var nearest = from;
        var least = double.MaxValue;

        for (var i = 0; i < containers.Count; i++)
        {
            // Lays out the row as if the chip sat at slot i and takes its centre there; with three
            // chips 40 wide, moving chip 0 to slot 2 gives order [1,2,0], so it sits at x 80 with
            // its centre at 100.
            var point = Layout(Order(containers.Count, from, i), containers)[from] + new Avalonia.Point(size.Width / 2, size.Height / 2);
            // Squared distance is enough for comparing; strict less-than keeps the earlier slot on
            // a tie.
            var distance = Math.Pow(point.X - centre.X, 2) + Math.Pow(point.Y - centre.Y, 2);

            if (distance < least)
            {
                nearest = i;
                least = distance;
            }
        }

        return nearest;
    }

    /// <summary>
    /// For each chip, the index it will have once chip <paramref name="from"/>
    /// is at <paramref name="to"/>.
    /// </summary>
    private static List<int> Order(int count, int from, int to)
    {
        // The result lists original indices in their new order: count 4, from 1, to 3 gives
        // [0,2,3] after removal, then [0,2,3,1].
        var order = Enumerable.Range(0, count).ToList();
        order.RemoveAt(from);
        order.Insert(to, from);

        return order;
    }

    /// <summary>
    /// Where each chip would lie if they were all placed in <paramref name="order"/>,
    /// flowing in the row the way the wrap panel would lay them:
    /// left to right, breaking to a new row when the panel's width is used up.
    /// In the panel's own coordinates, indexed like <paramref name="containers"/>.
    /// </summary>
    private Avalonia.Point[] Layout(List<int> order, List<Control> containers)
    {
        var width = Panel.Bounds.Width;
        var points = new Avalonia.Point[containers.Count];

        var x = 0d;
        var y = 0d;
        var height = 0d;

        foreach (var i in order)
        {
            var size = containers[i].Bounds.Size;

            // Chips sit edge to edge; one wraps only if it isn't first on its line and passes the
            // width by more than half a unit, which absorbs rounding.
            if (x > 0 && x + size.Width > width + 0.5)
            {
                x = 0;
                // The next line starts below the tallest chip of the one before.
                y += height;
                height = 0;
            }

            // Stored by original index so callers can look a chip up by its container index.
            points[i] = new Avalonia.Point(x, y);
            x += size.Width;
            height = Math.Max(height, size.Height);
        }

        return points;
    }

    private void Move(int from, int to)
    {
        if (_chips.DataContext is not IMovableItems reorderable || Containers() is not { } containers)
        {
            return;
        }

        _slides++;

        // Positions as seen on screen, transform included, so each chip animates from where it
        // appears rather than where the layout had it.
        var seen = containers.Select(SeenAt).ToList();

        foreach (var container in containers)
        {
            // Transforms are cleared before the data moves, so the new Bounds come out of a clean
            // layout.
            Release(container);
        }

        reorderable.MoveItem(from, to);
        // Forces layout now so that the containers' Bounds already reflect the new order below.
        _chips.UpdateLayout();

        var order = Order(seen.Count, from, to);

        // The bound guards against the item count having changed in MoveItem.
        for (var i = 0; i < Math.Min(order.Count, _chips.ItemCount); i++)
        {
            if (_chips.ContainerFromIndex(i) is not { } moved)
            {
                continue;
            }

            // order[i] is the original index of the item now at i, so this is the jump from where
            // it was seen to its new slot.
            var offset = seen[order[i]] - moved.Bounds.Position;

            if (Math.Abs(offset.X) > 0.5 || Math.Abs(offset.Y) > 0.5)
            {
                // The moved item itself is raised so it slides over the others.
                SlideFrom(moved, offset, order[i] == from);
            }
        }
    }

    private void SlideAllHome()
    {
        _slides++;

        foreach (var container in Containers() ?? [])
        {
            Slide(container, default);
            ReleaseAfterSlide(container);
        }
    }

    private void SlideFrom(Control container, Avalonia.Point from, bool raised)
    {
        // The chip first jumps, with no transition, back to where it was seen.
        container.Transitions = null;
        container.RenderTransform = Translate(from);
        container.ZIndex = raised ? 1 : 0;

        // Posted so that the starting transform takes effect before the transition is added;
        // setting both at once would not animate from it.
        Dispatcher.UIThread.Post(() =>
        {
            Slide(container, default);
            ReleaseAfterSlide(container);
        }, DispatcherPriority.Render);
    }

    private void ReleaseAfterSlide(Control container)
    {
        // Remembers the generation; the timer clears the chip only if no slide or drag has started
        // since.
        var slide = _slides;

        DispatcherTimer.RunOnce(() =>
        {
            if (slide == _slides && !_dragging)
            {
                Release(container);
            }
        }, SlideDuration);
    }

    private static void Slide(Control container, Avalonia.Point offset)
    {
        // The transition is made once and kept until Release removes it.
        container.Transitions ??=
        [
            new TransformOperationsTransition
            {
                Property = Visual.RenderTransformProperty,
                Duration = SlideDuration,
                Easing = new CubicEaseOut(),
            },
        ];

        container.RenderTransform = Translate(offset);
    }

    private static void Release(Control container)
    {
        container.Transitions = null;
        container.RenderTransform = null;
        container.ZIndex = 0;
    }

    private static Avalonia.Point SeenAt(Control container)
    {
        var transform = container.RenderTransform;

        // M31 and M32 are the translation part of the matrix, which is all that Translate puts in.
        return container.Bounds.Position + (transform is null
            ? default
            : new Avalonia.Point(transform.Value.M31, transform.Value.M32));
    }

    private static ITransform Translate(Avalonia.Point offset)
    {
        var builder = TransformOperations.CreateBuilder(1);
        builder.AppendTranslate(offset.X, offset.Y);

        return builder.Build();
    }

    private List<Control>? Containers()
    {
        var containers = Enumerable.Range(0, _chips.ItemCount).Select(_chips.ContainerFromIndex).ToList();

        // Null if any item has no container yet; every caller then does nothing.
        return containers.Any(c => c is null)
            ? null
            : containers.Select(c => c!).ToList();
    }

    private int? IndexOf(Visual? visual)
    {
        // Walks up from the event source until it reaches a visual that is one of the control's
        // containers; IndexFromContainer gives -1 for anything else.
        for (; visual is not null && visual != _chips; visual = visual.GetVisualParent())
        {
            if (visual is Control control && _chips.IndexFromContainer(control) is var index and >= 0)
            {
                return index;
            }
        }

        return null;
    }

    /// <summary>
    /// Descendants only, in visual tree order, so the chip's container itself isn't counted.
    /// </summary>
    private static List<InputElement> Focusables(Visual within) =>
        within.GetVisualDescendants().OfType<InputElement>().Where(c => c.Focusable).ToList();
}
