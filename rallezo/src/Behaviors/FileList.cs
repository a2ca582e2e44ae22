/*
 * Adds two attached properties to a ListBox: a two-way CurrentItem that follows the user's
 * selection, and HasTicks, which turns on Shift-click and Space handling for tick check boxes. The
 * static constructor registers class handlers that create one CurrentItemSync per list the first
 * time that list's current item changes or the list loads with CurrentItem set. CurrentItemSync
 * runs in both directions: selection changes set the property, and property changes set the
 * selection. Its _updating flag stops each direction from feeding back into the other. Per-list
 * helpers are kept in weak tables, so they live only as long as their list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;

namespace rallezo.Behaviors;

/// <summary>
/// Has only static members and, being abstract, is never instantiated.
/// </summary>
public abstract class FileList
{
    /// <summary>
    /// Two-way by default, so a binding gets the user's pick back; every change of the value is
    /// routed to CurrentItemChanged.
    /// </summary>
    public static readonly AttachedProperty<object?> CurrentItemProperty =
        AvaloniaProperty.RegisterAttached<ListBox, object?>("CurrentItem", typeof(FileList), default,
            false, Avalonia.Data.BindingMode.TwoWay);

    /// <summary>
    /// Only a change to true has an effect; the Ticks handler attached then is never removed.
    /// </summary>
    public static readonly AttachedProperty<bool> HasTicksProperty =
        AvaloniaProperty.RegisterAttached<ListBox, bool>("HasTicks", typeof(FileList));

    private sealed class CurrentItemSync
    {
        private readonly ListBox _list;

        /// <summary>
        /// Row data under the last pointer press, used once by a selection change before the
        /// release so that a click wins over focus.
        /// </summary>
        private object? _clicked;

        /// <summary>
        /// Set while this class changes the selection or the property itself, so the events that
        /// echo back are ignored instead of looping.
        /// </summary>
        private bool _updating;

        public CurrentItemSync(ListBox list)
        {
            _list = list;
            // Tunnels and includes handled events, so the press is recorded before the ListBoxItem
            // handles it and changes the selection.
            list.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel, true);
            // Bubbles and includes handled events, so the row has handled the release first.
            list.AddHandler(InputElement.PointerReleasedEvent, (_, _) => _clicked = null, RoutingStrategies.Bubble, true);
            list.SelectionChanged += OnSelectionChanged;
        }

        public bool Suspended { get; set; }

        private object? Current => _list.GetValue(CurrentItemProperty);

        /// <summary>
        /// Falls back to a throwaway empty list, so callers never see null.
        /// </summary>
        private IList Selected => _list.SelectedItems ?? new ArrayList();

        private void OnPointerPressed(object? sender, PointerPressedEventArgs e) =>
            _clicked = (e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true)?.DataContext;

        /// <summary>
        /// Moves <see cref="CurrentItemProperty"/> to the clicked or focused row when it is selected;
        /// otherwise keeps the current item while it stays selected, or takes the first selected
        /// item in list order.
        /// </summary>
        private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_updating || Suspended)
                return;

            var selected = Selected;
            if (selected.Count == 0)
            {
                // The selection was cleared. If the current item is still shown, select it again
                // once the pending work on the UI thread has run; otherwise clear the current item.
                if (Current != null && _list.Items.Contains(Current))
                    Dispatcher.UIThread.Post(() =>
                    {
                        // Checked again when the posted action runs, because the selection or
                        // current item may have changed since it was queued.
                        if (Selected.Count == 0 && Current is { } current && _list.Items.Contains(current))
                            Update(() => Selected.Add(current));
                    });
                else
                    SetCurrent(null);
                return;
            }

            // For example, a Ctrl-click on row B while A is current makes B current; a Ctrl-click
            // that deselects B leaves A current while A stays selected.
            var item = _clicked ?? FocusedItem();
            _clicked = null;

            if (item != null && selected.Contains(item))
                SetCurrent(item);
            else if (Current == null || !selected.Contains(Current))
                SetCurrent(_list.Items.Cast<object>().FirstOrDefault(selected.Contains));
        }

        /// <summary>
        /// Selects whatever is current, if it is shown.
        /// </summary>
        public void CurrentItemChanged(object? item)
        {
            // An item the list does not show yet is left alone; the Loaded handler tries again
            // once the list is loaded.
            if (_updating || (item != null && !_list.Items.Contains(item)))
                return;

            var selected = Selected;
            if (item == null)
                Update(selected.Clear);
            else if (!selected.Contains(item))
                Update(() =>
                {
                    // Clearing first leaves the current item as the only selected row.
                    selected.Clear();
                    selected.Add(item);
                });
        }

        private void SetCurrent(object? item) =>
            Update(() => _list.SetCurrentValue(CurrentItemProperty, item));

        /// <summary>
        /// The finally block clears the flag even if the change throws, so later events are not
        /// ignored for good.
        /// </summary>
        private void Update(Action change)
        {
            _updating = true;
            try
            {
                change();
            }
            finally
            {
                _updating = false;
            }
        }

        private object? FocusedItem()
        {
            var owner = TopLevel.GetTopLevel(_list)?.FocusManager?.GetFocusedElement() as Visual;
            var row = owner?.FindAncestorOfType<ListBoxItem>(true);
            // Returns data only when the focused row belongs to this list and not to another or a
            // nested one.
            return row?.FindAncestorOfType<ListBox>() == _list ? row.DataContext : null;
        }
    }

    /// <summary>
    /// Shift-click ranges and Space toggling for the tick check boxes of a list.
    /// </summary>
    private sealed class Ticks
    {
        private readonly ListBox _list;

        /// <summary>
        /// Last clicked tick's file, which starts the next Shift range; null until the first tick
        /// click.
        /// </summary>
        private IFile? _anchor;

        /// <summary>
        /// Whether the tick just pressed was pressed with shift; see <see cref="OnPointerPressed"/>.
        /// </summary>
        private bool _shift;

        public Ticks(ListBox list)
        {
            _list = list;
            list.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel, true);
            // Handled clicks are included, so a check box marking its click handled does not hide
            // it.
            list.AddHandler(Button.ClickEvent, OnClick, RoutingStrategies.Bubble, true);
            // Tunnels so Space is seen before the row handles it; marking it handled then stops it
            // there.
            list.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel, false);
        }

        /// <summary>
        /// A press inside a check box counts only when the box has the tick class.
        /// </summary>
        private static CheckBox? TickOf(object? source) =>
            source is Visual visual
                ? visual.FindAncestorOfType<CheckBox>(true) is { } check && check.Classes.Contains("tick")
                    ? check
                    : null
                : null;

        /// <summary>
        /// Remembers whether a tick is pressed with Shift, before its click arrives.
        /// </summary>
        private void OnPointerPressed(object? sender, PointerPressedEventArgs e) =>
            _shift = TickOf(e.Source) is not null && e.KeyModifiers.HasFlag(KeyModifiers.Shift);

        private void OnClick(object? sender, RoutedEventArgs e)
        {
            if (TickOf(e.Source) is not { } check || check.DataContext is not IFile file)
                return;

            // The clicked tick's new state is passed with the old anchor; a plain click only moves
            // the anchor.
            if (_shift)
                FileTicks.TickRange(_list.Items.OfType<IFile>().ToList(), _anchor, file,
                    check.IsChecked.GetValueOrDefault());

            _anchor = file;
            // Cleared so that a later click with no pointer press first, such as one from the
            // keyboard, is not taken as a Shift range.
            _shift = false;
        }

        /// <summary>
        /// Space toggles the ticks of the selected files while a row of this list has focus.
        /// </summary>
        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            // Only bare Space is handled; Space with any modifier passes through.
            if (e.Key != Key.Space || e.KeyModifiers != KeyModifiers.None)
                return;

            // The focused element must be a row of this list itself, so when a check box has
            // focus, Space is left to it.
            if (TopLevel.GetTopLevel(_list)?.FocusManager?.GetFocusedElement() as ListBoxItem
                    is not { } row || row.FindAncestorOfType<ListBox>() != _list)
                return;

            var selected = _list.SelectedItems?.OfType<IFile>().ToList() ?? [];
            if (selected.Count > 0)
            {
                FileTicks.ToggleAll(selected);
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Weak keys let each helper be collected together with its list.
    /// </summary>
    private static readonly ConditionalWeakTable<ListBox, CurrentItemSync> Syncs = [];
    private static readonly ConditionalWeakTable<ListBox, Ticks> TicksOf = [];

    static FileList()
    {
        // Once the list is loaded, its item controls exist and the current item can be selected.
        Control.LoadedEvent.AddClassHandler<ListBox>((list, _) =>
        {
            // Only lists that use CurrentItem get a sync here.
            if (list.IsSet(CurrentItemProperty))
                SyncFor(list).CurrentItemChanged(GetCurrentItem(list));
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Creates the sync on the first change, even one made before the list loads.
        CurrentItemProperty.Changed.AddClassHandler<ListBox>((list, e) =>
            SyncFor(list).CurrentItemChanged(e.NewValue));

        HasTicksProperty.Changed.AddClassHandler<ListBox>((list, e) =>
        {
            // The lookup prevents a second set of handlers if HasTicks is set to true again.
            if (e.NewValue is true && !TicksOf.TryGetValue(list, out _))
                TicksOf.Add(list, new Ticks(list));
        });
    }

    public static bool GetHasTicks(ListBox list) => list.GetValue(HasTicksProperty);

    public static void SetHasTicks(ListBox list, bool value) => list.SetValue(HasTicksProperty, value);

    /// <summary>
    /// Ignores selection changes while suspended, so they do not move <see cref="CurrentItemProperty"/>.
    /// </summary>
    internal static void SuspendCurrentItem(ListBox list, bool suspended)
    {
        // Does nothing for a list whose CurrentItem was never set.
        if (Syncs.TryGetValue(list, out var sync))
            sync.Suspended = suspended;
    }

    private static CurrentItemSync SyncFor(ListBox list)
    {
        if (!Syncs.TryGetValue(list, out var sync))
        {
            sync = new CurrentItemSync(list);
            Syncs.Add(list, sync);
        }

        return sync;
    }

    public static object? GetCurrentItem(ListBox list) => list.GetValue(CurrentItemProperty);

    public static void SetCurrentItem(ListBox list, object? value) => list.SetValue(CurrentItemProperty, value);
}
