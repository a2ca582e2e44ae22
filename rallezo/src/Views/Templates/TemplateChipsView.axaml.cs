/*
 * Turns pointer and keyboard input on the chip row into moves, selection, removal and edits on the
 * template editor view model, and animates the layout changes these cause. A press records the
 * chip under the pointer. Moving past a six-pixel threshold starts a drag: it captures the
 * pointer, reorders the template as the chip's drawn centre crosses its neighbours, and translates
 * the chip's container so it stays under the pointer. Rearrange records where the containers are
 * before a move and forces layout. It then starts each moved container at its old spot with a
 * translation that SlideHome animates back to zero. The private fields hold the drag state:
 * EndDrag keeps the chip where it is, CancelDrag returns it to its starting index, and edit
 * flyouts call BeginEdit on opening and CommitEdit on closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.VisualTree;
using rallezo.Services.FileNaming.Templates;
using rallezo.ViewModels.Templates;
using ReactiveUI;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Templates;

public partial class TemplateChipsView : ReactiveUserControl<TemplateEditorViewModel>
{
    // How long a rearranged chip takes to slide home.
    internal static readonly TimeSpan SlideDuration;

    /// <summary>
    /// True only after the pointer passed the threshold and BeginDrag ran; a plain press sets
    /// _pressedChip but leaves this false.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Chip under the last primary press; it stays set until release, cancel, or a move that finds
    /// the button already up.
    /// </summary>
    private FileNameTemplateItemViewModel? _pressedChip;
    /// <summary>
    /// Press position in TemplateChips coordinates, used for the drag threshold and to derive
    /// _grabOffset.
    /// </summary>
    private Point _pressedAt;
    /// <summary>
    /// Index in Template.Items when the drag began; CancelDrag moves the chip back here.
    /// </summary>
    private int _startIndex;
    /// <summary>
    /// Container that currently carries the follow-the-pointer translation, kept so it can be
    /// released when the chip moves to another container.
    /// </summary>
    private Control? _draggedContainer;
    /// <summary>
    /// Press point relative to the chip's layout top-left; e.g. a press at (50,20) on a chip at
    /// (40,10) gives (10,10), so the chip is held by that spot.
    /// </summary>
    private Point _grabOffset;
    /// <summary>
    /// Flyout open now, so OnTextKeyDown can hide it; cleared on close.
    /// </summary>
    private Flyout? _openEditFlyout;

    static TemplateChipsView()
    {
        SlideDuration = TimeSpan.FromMilliseconds(160);
    }

    public TemplateChipsView()
    {
        // Must run first so TemplateChips exists before handlers are attached to it.
        InitializeComponent();

        // The pointer handlers also see events that the chip buttons have
        // already handled, so a press on a chip can still start a drag.
        TemplateChips.AddHandler(InputElement.PointerPressedEvent, OnChipsPointerPressed, RoutingStrategies.Tunnel, true);
        TemplateChips.AddHandler(InputElement.PointerMovedEvent, OnChipsPointerMoved, RoutingStrategies.Bubble, true);
        TemplateChips.AddHandler(InputElement.PointerReleasedEvent, OnChipsPointerReleased, RoutingStrategies.Bubble, true);
        // Losing capture in the middle of a drag abandons the drag and puts the chip back in its
        // starting slot.
        TemplateChips.AddHandler(
            InputElement.PointerCaptureLostEvent,
            (_, _) =>
            {
                if (_dragging)
                {
                    CancelDrag();
                }
            },
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Tunnelling lets Escape reach this handler before the focused element, so it cancels a
        // drag instead of deselecting.
        AddHandler(InputElement.KeyDownEvent, OnKeyDownForDrag, RoutingStrategies.Tunnel);

        // Handlers live only while activated and are disposed on deactivation; with no view model
        // at activation, none are registered.
        this.WhenActivated(disposables =>
        {
            if (ViewModel is null)
            {
                return;
            }

            disposables.Add(ViewModel.CopyTemplateText.RegisterHandler(async interaction =>
            {
                // With no clipboard, copying does nothing, but the output is still set so the
                // interaction completes.
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;

                if (clipboard is not null)
                {
                    await clipboard.SetTextAsync(interaction.Input);
                }

                interaction.SetOutput(Unit.Default);
            }));

            disposables.Add(ViewModel.PasteTemplateText.RegisterHandler(async interaction =>
            {
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                // Answers null when there is no clipboard, otherwise whatever TryGetTextAsync
                // yields.
                interaction.SetOutput(clipboard is null ? null : await clipboard.TryGetTextAsync());
            }));
        });
    }

    // Whether a chip is being dragged.
    public bool IsDragging => _dragging;

    // Remembers the chip under a primary-button press; the drag itself only
    // starts once the pointer has moved far enough.
    private void OnChipsPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Each press first clears anything left from an earlier press, so the state always starts
        // idle.
        EndDrag();

        // Only a left-button press on an element whose DataContext is a chip records it; presses
        // elsewhere in the row record nothing.
        if (e.GetCurrentPoint(TemplateChips).Properties.IsLeftButtonPressed
            && e.Source is Control { DataContext: FileNameTemplateItemViewModel chip })
        {
            _pressedChip = chip;
            _pressedAt = e.GetPosition(TemplateChips);
        }
    }

    // Once a press on a chip passes the drag threshold, the chip is moved to
    // the slot under the pointer and follows the pointer.
    private void OnChipsPointerMoved(object? sender, PointerEventArgs e)
    {
        // Moves with no recorded press, such as hovering, are ignored.
        if (_pressedChip is null || ViewModel is null)
        {
            return;
        }

        // The button came up without a Released reaching us.
        if (!e.GetCurrentPoint(TemplateChips).Properties.IsLeftButtonPressed)
        {
            if (_dragging)
            {
                CancelDrag();
            }
            else
            {
                _pressedChip = null;
            }
            return;
        }

        var position = e.GetPosition(TemplateChips);

        if (!_dragging)
        {
            // A drag needs 6 or more pixels on either axis; e.g. a press at (100,20) moved to
            // (104,25) stays a click, and moved to (106,20) it starts a drag.
            if (Math.Abs(position.X - _pressedAt.X) < 6 && Math.Abs(position.Y - _pressedAt.Y) < 6)
            {
                return;
            }

            // BeginDrag must come before the two calls below, which rely on the _grabOffset and
            // _startIndex it sets.
            BeginDrag(e.Pointer);
        }

        // Reordering first lets FollowPointer measure the translation against the chip's new
        // layout slot.
        MoveChipUnder(position);
        FollowPointer(position);
    }

    // Releasing the primary button ends the press; a dragged chip stays in the
    // slot it has reached.
    private void OnChipsPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Read before EndDrag clears the flag.
        var wasDragging = _dragging;
        EndDrag();

        if (wasDragging)
        {
            // Only a finished drag gives up capture and consumes the release; a plain click leaves
            // the event untouched.
            e.Pointer.Capture(null);
            e.Handled = true;
        }

        // The row takes focus after every release so the keyboard commands work straight away.
        TemplateChips.Focus();
    }

    private void OnKeyDownForDrag(object? sender, KeyEventArgs e)
    {
        // Marking Escape handled keeps it from reaching OnChipsKeyDown, where it would deselect.
        if (_dragging && e.Key == Key.Escape)
        {
            CancelDrag();
            e.Handled = true;
        }
    }

    // Returns a dragged chip to the slot the press picked it up from.
    private void CancelDrag()
    {
        // State is copied and cleared first, so the view is idle even if the method returns early.
        var pressed = _pressedChip;
        var pressedContainer = _draggedContainer;
        _draggedContainer = null;
        _pressedChip = null;
        _dragging = false;
        TemplateChips.Cursor = null;

        // Without a chip or view model, only the leftover translation is dropped.
        if (pressed is null || ViewModel is null)
        {
            Release(pressedContainer);
            return;
        }

        if (!ReferenceEquals(pressedContainer, ContainerOf(pressed)))
        {
            // The chip now lives in another container; clear the translation
            // left on the one that was following the pointer.
            Release(pressedContainer);
        }

        // Clears the dragging class, which removes the chip's shadow.
        pressed.IsDragging = false;
        var items = ViewModel.Template.Items;
        var index = items.IndexOf(pressed.Item);

        // Index -1 means the item was removed mid-drag. For example, a drag that started at 2 and
        // is now at 5 runs Move(5, 2) with animation.
        if (index >= 0 && index != _startIndex)
        {
            Rearrange(() => items.Move(index, _startIndex));
        }
        else
        {
            // The chip is still in its starting slot, so only its translation
            // has to be undone.
            var container = ContainerOf(pressed);

            if (container is not null)
            {
                SlideHome(container);
            }
        }
    }

    // Captures the pointer and starts dragging the pressed chip, selecting it.
    private void BeginDrag(IPointer pointer)
    {
        // Only called from OnChipsPointerMoved after its null checks, which is why the
        // null-forgiving operators hold.
        var pressed = _pressedChip!;
        _dragging = true;
        _startIndex = ViewModel!.Template.Items.IndexOf(pressed.Item);
        // Dragging a chip also selects it.
        ViewModel.SelectedTemplateItem = pressed;

        var container = ContainerOf(pressed);

        if (container is not null)
        {
            // With no realised container, _grabOffset keeps its previous value.
            _grabOffset = _pressedAt - LayoutTopLeft(container);
        }

        pressed.IsDragging = true;
        // Capture keeps moves and the release coming to TemplateChips even when the pointer leaves
        // the row.
        pointer.Capture(TemplateChips);
        TemplateChips.Cursor = new Cursor(StandardCursorType.DragMove);
    }

    // Ends any drag or press in progress, leaving rearranged chips where the
    // drag left them.
    private void EndDrag()
    {
        if (_pressedChip is not null)
        {
            _pressedChip.IsDragging = false;
        }

        var draggedContainer = _draggedContainer;

        // The follower slides from its translation into its current slot instead of jumping.
        if (draggedContainer is not null)
        {
            SlideHome(draggedContainer);
        }

        _draggedContainer = null;
        _pressedChip = null;
        _dragging = false;
        TemplateChips.Cursor = null;
    }

    // Translates the dragged chip's container so that it stays under the
    // pointer at the point where it was grabbed.
    private void FollowPointer(Point position)
    {
        var container = ContainerOf(_pressedChip);

        if (container is null)
        {
            return;
        }

        // After a move the chip may be shown by another container; the old one drops its
        // translation at once.
        if (!ReferenceEquals(container, _draggedContainer))
        {
            Release(_draggedContainer);
            _draggedContainer = container;
        }

        // Wanted top-left minus layout top-left; e.g. pointer (120,30), grab offset (10,10) and
        // slot (90,14) give a translation of (20,6).
        var offset = position - _grabOffset - LayoutTopLeft(container);
        // Without transitions the translation applies instantly instead of animating behind the
        // pointer.
        container.Transitions = null;
        container.RenderTransform = Translate(offset.X, offset.Y);
        // Draws the dragged chip above its neighbours.
        container.ZIndex = 1;
    }

    // Drops any translation left on a container at once.
    private static void Release(Control? container)
    {
        if (container is not null)
        {
            container.Transitions = null;
            container.RenderTransform = null;
            container.ZIndex = 0;
        }
    }

    // Moves the dragged chip into the slot under the centre of the chip as it
    // is drawn: after a later chip once past its centre, before an earlier
    // chip once short of its centre, or to the end once below the last chip.
    private void MoveChipUnder(Point position)
    {
        var template = ViewModel!.Template;
        var dragged = _pressedChip!.Item;
        var draggedIndex = template.Items.IndexOf(dragged);

        // Nothing happens if the item is no longer in the template or its container isn't
        // realised.
        if (draggedIndex < 0 || ContainerOf(_pressedChip) is not {} draggedContainer)
        {
            return;
        }

        // Centre of the chip as drawn; e.g. pointer (120,30), grab offset (10,10) and a 40×20 chip
        // give (130,30).
        var centre = position - _grabOffset
                     + new Point(draggedContainer.Bounds.Width / 2, draggedContainer.Bounds.Height / 2);
        int? target = null;
        Rect? lastChip = null;

        for (var i = 0; i < template.Items.Count; i++)
        {
            if (TemplateChips.ContainerFromIndex(i) is not {} container)
            {
                continue;
            }

            // After the loop, lastChip holds the highest-index realised chip, used for the
            // below-the-last-line case.
            var chip = new Rect(LayoutTopLeft(container), container.Bounds.Size);
            lastChip = chip;

            // Only the chip containing the centre decides the slot; the dragged chip itself never
            // does.
            if (i == draggedIndex || !chip.Contains(centre))
            {
                continue;
            }

            // For a later chip, e.g. dragged index 1 with the centre right of chip 3's middle, the
            // target is 4, the slot after it.
            if (i > draggedIndex)
            {
                if (centre.X >= chip.Center.X)
                {
                    target = i + 1;
                }

                // Breaking either way means a centre on the near half of a neighbour causes no
                // move.
                break;
            }

            if (centre.X <= chip.Center.X)
            {
                target = i;
            }

            break;
        }

        // A centre below the last chip's bottom sends the chip to the end, which is Count, unless
        // it is already last.
        if (target is null && lastChip is {} last
            && centre.Y > last.Bottom && draggedIndex != template.Items.Count - 1)
        {
            target = template.Items.Count;
        }

        // CanMoveTo can refuse a target, leaving the order unchanged.
        if (target is not null && template.CanMoveTo(dragged, target.Value))
        {
            var place = target.Value;
            // The dragged chip is excluded from sliding because FollowPointer places it.
            Rearrange(() => template.MoveTo(dragged, place), _pressedChip);
        }
    }

    // Runs a move and lets each chip whose position changed slide from where
    // it was to where it is now. The chip being dragged is left alone, as it
    // follows the pointer.
    private void Rearrange(Action move, FileNameTemplateItemViewModel? except = null)
    {
        // Containers are found by TemplateItems index, but positions are keyed by view model, so
        // each chip is matched to its own new container.
        var items = ViewModel!.TemplateItems;
        var before = new Dictionary<FileNameTemplateItemViewModel, Point>();

        for (var i = 0; i < items.Count; i++)
        {
            if (!ReferenceEquals(items[i], except)
                && TemplateChips.ContainerFromIndex(i) is {} container
                && container.TranslatePoint(new Point(0, 0), TemplateChips) is {} point)
            {
                before[items[i]] = point;
            }
        }

        move();
        // Forces the new arrangement now so the positions read below come from after the move.
        TemplateChips.UpdateLayout();

        for (var i = 0; i < items.Count; i++)
        {
            if (before.TryGetValue(items[i], out var old)
                && TemplateChips.ContainerFromIndex(i) is {} container)
            {
                // Old drawn spot minus new slot; e.g. old (100,0) and new (40,30) give a
                // translation of (60,-30), which starts the chip where it was.
                var delta = old - LayoutTopLeft(container);

                // Chips that moved by half a pixel or less are not animated.
                if (Math.Abs(delta.X) > .5 || Math.Abs(delta.Y) > .5)
                {
                    SlideFrom(container, delta);
                }
            }
        }
    }

    // Where a container's top-left corner lies in the panel's coordinates,
    // leaving out the container's own render transform.
    private Point LayoutTopLeft(Control container)
    {
        // Bounds leaves out the render transform, so a translated chip still reports its slot;
        // with no parent, the origin is used.
        var position = container.GetVisualParent()?.TranslatePoint(new Point(0, 0), TemplateChips)
                       ?? new Point(0, 0);

        return position + container.Bounds.Position;
    }

    // Shows a translation at once and animates it back to nothing, so a chip
    // that has changed position appears to move to it.
    private static void SlideFrom(Control container, Vector from)
    {
        // Cleared so the jump back to the old spot is instant.
        container.Transitions = null;
        container.RenderTransform = Translate(from.X, from.Y);
        SlideHome(container);
    }

    // Animates a translation back to nothing on a later render pass.
    private static void SlideHome(Control container)
    {
        // Posted at render priority so the instant translation is applied before the transition is
        // attached, letting it animate from there to zero.
        Dispatcher.UIThread.Post(() =>
        {
            container.Transitions = new Transitions
            {
                new TransformOperationsTransition
                {
                    Property = Visual.RenderTransformProperty,
                    Duration = SlideDuration,
                    Easing = new CubicEaseOut(),
                },
            };
            container.RenderTransform = Translate(0, 0);
            // ZIndex is reset only after the slide, so a dropped chip stays on top while it
            // slides.
            DispatcherTimer.RunOnce(() => container.ZIndex = 0, SlideDuration);
        }, DispatcherPriority.Render);
    }

    private static ITransform Translate(double x, double y)
    {
        // Built as a transform-operations value, the kind TransformOperationsTransition animates
        // between.
        var builder = TransformOperations.CreateBuilder(1);
        builder.AppendTranslate(x, y);

        return builder.Build();
    }

    /// <summary>
    /// A chip not in TemplateItems yields index -1 and so null; an unrealised container is null
    /// too.
    /// </summary>
    private Control? ContainerOf(FileNameTemplateItemViewModel? chip) =>
        ViewModel?.TemplateItems.IndexOf(chip!) is {} index and >= 0
            ? TemplateChips.ContainerFromIndex(index)
            : null;

    private void OnChipClick(object? sender, RoutedEventArgs e)
    {
        // A click selects the chip and returns focus to the row for keyboard use.
        if (sender is Control { DataContext: FileNameTemplateItemViewModel chip } && ViewModel is not null)
        {
            ViewModel.SelectedTemplateItem = chip;
            TemplateChips.Focus();
        }
    }

    private void OnChipDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is Control { DataContext: FileNameTemplateItemViewModel { IsEditableText: true } } control)
        {
            // The nearest StackPanel above the chip button is the one holding EditButton, which
            // OpenEditor searches.
            OpenEditor(control.FindAncestorOfType<StackPanel>());
        }
    }

    // Keyboard handling for the chips: the arrows select, Up / Down select on
    // the neighbouring line, Ctrl (Cmd on macOS) with Left / Right / Home / End
    // moves the selected token, Ctrl+C / Ctrl+V copy and paste the template,
    // Enter / F2 edit, Delete / Backspace remove and Escape deselects.
    private void OnChipsKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys are ignored during a drag so the keyboard can't reorder chips under the pointer.
        if (ViewModel is not { } vm || _dragging)
        {
            return;
        }

        var template = vm.Template;
        var selected = template.Selected;
        var command = e.KeyModifiers.HasFlag(OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control);

        switch (e.Key)
        {
            // Case order matters: the plain-arrow cases come first, so the combined case below
            // only sees the command versions.
            case Key.Left when !command:
                template.SelectAdjacent(-1);
                break;
            case Key.Right when !command:
                template.SelectAdjacent(1);
                break;
            case Key.Left or Key.Right:
                if (selected is not null && template.CanMove(selected, e.Key == Key.Left ? -1 : 1))
                {
                    Rearrange(() => template.Move(selected, e.Key == Key.Left ? -1 : 1));
                }

                break;
            case Key.Up or Key.Down:
                SelectOnNextLine(e.Key == Key.Up ? -1 : 1);
                break;
            case Key.Home when !command:
                // An empty template returns without marking the key handled.
                if (template.Items.Count <= 0)
                {
                    return;
                }

                template.Selected = template.Items[0];
                break;
            case Key.End when !command:
                if (template.Items.Count <= 0)
                {
                    return;
                }

                template.Selected = template.Items[^1];
                break;
            case Key.Home or Key.End:
            {
                // Home moves to slot 0 and End to Count, the slot after the last token.
                var place = e.Key == Key.Home ? 0 : template.Items.Count;

                if (selected is not null && template.CanMoveTo(selected, place))
                {
                    Rearrange(() => template.MoveTo(selected, place));
                }

                break;
            }
            case Key.C when command:
                // The command only runs once its Execute observable is subscribed.
                vm.CopyTemplateCommand.Execute().Subscribe();
                break;
            case Key.V when command:
                vm.PasteTemplateCommand.Execute().Subscribe();
                break;
            case Key.Enter or Key.F2:
                if (vm.SelectedTemplateItem is { IsEditableText: true } edit)
                {
                    OpenEditor(TemplateChips.ContainerFromItem(edit));
                }

                break;
            case Key.Delete or Key.Back:
                if (selected is not null)
                {
                    template.Remove(selected);
                }

                break;
            case Key.Escape when selected is not null:
                template.Selected = null;
                break;
            // Other keys stay unhandled and pass on to later handlers.
            default:
                return;
        }

        e.Handled = true;

        // Keep the selected token in view.
        if (vm.SelectedTemplateItem is {} focused
            && TemplateChips.ContainerFromItem(focused) is {} focusedContainer)
        {
            focusedContainer.BringIntoView();
        }
    }

    // Selects the token on the nearest line above or below the selection,
    // preferring the one whose centre is horizontally closest. Without a
    // selection this falls back to selecting the adjacent token.
    private void SelectOnNextLine(int direction)
    {
        var template = ViewModel!.Template;

        if (template.Selected is null || ContainerOf(ViewModel.SelectedTemplateItem) is not { } selectedContainer)
        {
            template.SelectAdjacent(direction);
            return;
        }

        var selectedRect = new Rect(LayoutTopLeft(selectedContainer), selectedContainer.Bounds.Size);
        FileNameTemplateItem? target = null;
        var bestGap = double.MaxValue;
        var bestXDistance = double.MaxValue;

        for (var i = 0; i < template.Items.Count; i++)
        {
            if (TemplateChips.ContainerFromIndex(i) is not {} container)
            {
                continue;
            }

            var rect = new Rect(LayoutTopLeft(container), container.Bounds.Size);
            // Distance from the selection's edge to the candidate's facing edge; e.g. going down
            // with the selection's bottom at 30 and a candidate's top at 36 gives 6.
            var gap = direction < 0 ? selectedRect.Top - rect.Bottom : rect.Top - selectedRect.Bottom;

            // A token overlapping the selection's line isn't on the next line
            // (a little extra headroom for rounding).
            if (gap < -.5)
            {
                continue;
            }

            var xDistance = Math.Abs(rect.Center.X - selectedRect.Center.X);

            // A gap smaller by more than half a pixel wins; near-equal gaps go to the horizontally
            // closer token. E.g. gaps of 6 and 6.2 with x distances of 50 and 10: the second wins.
            if (gap < bestGap - .5 || (Math.Abs(gap - bestGap) <= .5 && xDistance < bestXDistance))
            {
                target = template.Items[i];
                bestGap = gap;
                bestXDistance = xDistance;
            }
        }

        // If no token lies on a further line, the selection stays.
        if (target is not null)
        {
            template.Selected = target;
        }
    }

    // Typing on a selected text chip starts editing it with what was typed.
    private void OnChipsTextInput(object? sender, TextInputEventArgs e)
    {
        if (_dragging || string.IsNullOrEmpty(e.Text) || ViewModel?.SelectedTemplateItem is not { IsEditableText: true } edit)
        {
            return;
        }

        // Begun before the text changes, so a cancel returns to the text from before typing.
        edit.BeginEdit();
        edit.StartedByTyping = true;
        edit.Text = e.Text;
        OpenEditor(TemplateChips.ContainerFromItem(edit));
        e.Handled = true;
    }

    private void OnEditButtonLoaded(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: FileNameTemplateItemViewModel { IsEditing: true }, Flyout: { } flyout })
        {
            // A token that is already being edited reopens its editor.
            flyout.ShowAt((Button)sender);
        }
    }

    private void OnEditFlyoutOpened(object? sender, EventArgs e)
    {
        // Stored so OnTextKeyDown can hide the flyout.
        _openEditFlyout = sender as Flyout;

        if (_openEditFlyout?.Target?.DataContext is not FileNameTemplateItemViewModel {} vm)
        {
            return;
        }

        // StartedByTyping is read after BeginEdit and then reset, so a later opening selects all
        // unless the flag is set again.
        vm.BeginEdit();
        var carryOn = vm.StartedByTyping;
        vm.StartedByTyping = false;

        if (_openEditFlyout.Content is TextBox textBox)
        {
            // Focused once the flyout's popup is on screen.
            Dispatcher.UIThread.Post(() =>
            {
                textBox.Focus();

                if (carryOn)
                {
                    // Editing began by typing, so keep what was typed and put
                    // the caret at the end rather than selecting the text.
                    textBox.ClearSelection();
                    textBox.CaretIndex = textBox.Text?.Length ?? 0;
                }
                else
                {
                    textBox.SelectAll();
                }
            }, DispatcherPriority.Input);
        }
    }

    private void OnEditFlyoutClosed(object? sender, EventArgs e)
    {
        // However the editor is dismissed, what was typed is committed.
        if (sender is Flyout { Target: { DataContext: FileNameTemplateItemViewModel vm } })
        {
            // After Escape, CancelEdit has already run before this CommitEdit.
            vm.CommitEdit();
        }

        _openEditFlyout = null;
        TemplateChips.Focus();
    }

    private void OnTextKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not Control { DataContext: FileNameTemplateItemViewModel vm })
        {
            return;
        }

        // Escape cancels and then closes; Enter just closes, and Closed commits; other keys return
        // untouched.
        if (e.Key == Key.Escape)
        {
            vm.CancelEdit();
        }
        else if (e.Key != Key.Enter)
        {
            return;
        }

        // Marks the key handled before hiding, so it goes no further.
        e.Handled = true;
        _openEditFlyout?.Hide();
    }

    private static void OpenEditor(Control? chip)
    {
        // Finds the edit button by name among the chip's descendants; nothing happens if it or its
        // flyout is absent.
        if (chip?.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.Name == "EditButton") is {} button)
        {
            button.Flyout?.ShowAt(button);
        }
    }
}
