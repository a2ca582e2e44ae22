/*
 * Steers keyboard focus among instrument chips, their pop-out editors and the controls inside
 * those editors. The constructor routes key presses, clicks and selection changes to three
 * handlers. A tunnelling key-down records which chip an editor's close button belongs to in
 * _closingChip, so that the later bubbling key event can send focus back to that chip. Every focus
 * move is posted to the dispatcher at Background priority, so it acts on the visual tree as it
 * stands after the triggering action has been handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace rallezo.Views.FileNaming;

public partial class SectionPlayersView : UserControl
{
    public SectionPlayersView()
    {
        InitializeComponent();

        // Tunnel routing lets this handler see Enter or Space before the pressed button does, so
        // the chip position is recorded while the editor's tree is still unchanged.
        AddHandler(
            InputElement.KeyDownEvent,
            (_, e) =>
            {
                if (e.Key is Key.Enter or Key.Space)
                {
                    NoteClosingChip(e);
                }
            },
            RoutingStrategies.Tunnel,
            handledEventsToo: true
        );
        // Enter is acted on at key down and Space at key up, matching when a Button clicks.
        // handledEventsToo is needed because the button may already have marked the event handled.
        AddHandler(
            InputElement.KeyDownEvent,
            (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    OnButtonKey(e);
                }
            },
            RoutingStrategies.Bubble,
            handledEventsToo: true
        );
        AddHandler(
            InputElement.KeyUpEvent,
            (_, e) =>
            {
                if (e.Key == Key.Space)
                {
                    OnButtonKey(e);
                }
            },
            RoutingStrategies.Bubble,
            handledEventsToo: true
        );
        AddHandler(Button.ClickEvent, OnControlActed, RoutingStrategies.Bubble, handledEventsToo: true);
        AddHandler(SelectingItemsControl.SelectionChangedEvent, OnControlActed, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    private void OnControlActed(object? sender, RoutedEventArgs e)
    {
        // Chip and close buttons are skipped here, since OnButtonKey moves focus for them.
        if (e.Source is Button or ComboBox)
        {
            if (e.Source is not InputElement acted
                || acted.Classes.Contains("chipSelect")
                || acted.Classes.Contains("editorClose"))
            {
                return;
            }

            // The :focus-visible pseudo-class is taken as a sign of keyboard use. The same
            // navigation method is reused, so the focus cue looks as the user expects.
            NavigationMethod method = acted.Classes.Contains(":focus-visible")
                ? NavigationMethod.Tab
                : NavigationMethod.Pointer;
            Border? editor = acted.GetVisualAncestors().OfType<Border>().FirstOrDefault(b => b.Classes.Contains("instrumentEditor"));
            // The index is taken before posting, because the action may rebuild the editor's
            // contents. It stays -1 when there is no editor or the control is not focusable.
            int index = editor != null ? Focusables(editor).IndexOf(acted) : -1;
            Dispatcher.UIThread.Post(
                () =>
                {
                    if (editor != null)
                    {
                        bool opened = editor.Classes.Contains(":focus-within");

                        List<InputElement> focusables = Focusables(editor);
                        if (focusables.Count > 0)
                        {
                            // Focus goes to the second focusable when the editor does not yet
                            // hold focus, the control's place is unknown and either the keyboard
                            // was used or the pointer is not over the first focusable.
                            if (!opened
                                && index < 0
                                    && focusables.Count >= 2
                                    && (method == NavigationMethod.Tab
                                        || !focusables[0].IsPointerOver))
                            {
                                focusables[1].Focus(method);
                            }
                            else if (index >= 0)
                            {
                                // The index is clamped to the new list. For example, an action
                                // from index 4 that leaves 3 focusables puts focus on index 2.
                                focusables[Math.Min(index, focusables.Count - 1)].Focus(method);
                            }
                            else
                            {
                                focusables[0].Focus(method);
                            }
                        }
                    }
                },
                DispatcherPriority.Background
            );
        }
    }

    private static List<InputElement> Focusables(Visual within)
    {
        // Only the Focusable flag is tested, so hidden or disabled controls still take a place.
        // The list follows visual-tree order.
        return [.. within.GetVisualDescendants().OfType<InputElement>().Where(c => c.Focusable)];
    }

    private static bool IsUsable(InputElement control)
    {
        return control.IsAttachedToVisualTree() && control.IsEffectivelyVisible && control.IsEffectivelyEnabled;
    }

    private void OnButtonKey(KeyEventArgs e)
    {
        // Modified keys such as Shift+Enter are left alone.
        if (e.Source is Button b && e.KeyModifiers == KeyModifiers.None)
        {
            if (b.Classes.Contains("chipSelect"))
            {
                // Move to editor close button
                Border? editor = EditorFor(b);
                // Posted at Background so the click can open the editor before its close button is
                // looked up. If no editor is found, nothing is focused.
                Dispatcher.UIThread.Post(
                    () =>
                    {
                        // Only direct visual children are searched: the heading Grid must sit
                        // directly in the editor, and the close button directly in that heading.
                        editor?
                            .GetVisualChildren()
                            .OfType<Grid>()
                            .FirstOrDefault(g => g.Classes.Contains("instrumentHeading"))?
                            .GetVisualChildren()
                            .OfType<Button>()
                            .FirstOrDefault(b => b.Classes.Contains("editorClose"))?
                            .Focus(NavigationMethod.Tab, KeyModifiers.None);
                    },
                    DispatcherPriority.Background
                );
            }
            else if (b.Classes.Contains("editorClose"))
            {
                // Move to chip corresponding to the editor

                if (_closingChip is (Grid row, int at))
                {
                    // The record is cleared before use, so a later close press with no fresh
                    // record does nothing.
                    _closingChip = null;

                    Dispatcher.UIThread.Post(
                        () =>
                        {
                            // Chips are fetched again after the close takes effect, and the stored
                            // position is clamped. For example, position 3 in a row now holding 2
                            // chips focuses chips[1].
                            List<Button> chips = Chips(row);
                            if (chips is { Count: > 0 })
                            {
                                Button b = chips[Math.Min(at, chips.Count - 1)];
                                if (IsUsable(b))
                                {
                                    b.Focus(NavigationMethod.Tab);
                                }
                            }

                        },
                        DispatcherPriority.Background
                    );
                }
            }
        }
    }

    /// <summary>
    /// Runs on every Enter or Space. A stale record is cleared first, so only a press on a close
    /// button leaves one set.
    /// </summary>
    private void NoteClosingChip(KeyEventArgs e)
    {
        _closingChip = null;

        if (e.Source is Button b
            && b.Classes.Contains("editorClose")
            && b.DataContext is { } instrument)
        {
            // The nearest enclosing Grid that contains any chip is taken as the chip row.
            Grid? grid = b.GetVisualAncestors().OfType<Grid>().FirstOrDefault(g => Chips(g).Count > 0);
            if (grid != null)
            {
                // Chips are matched to the close button by reference equality of DataContext. A
                // missing match leaves nothing recorded.
                int index = Chips(grid).FindIndex(b => b.DataContext == instrument);
                if (index >= 0)
                {
                    _closingChip = (grid, index);
                }
            }
        }
    }

    private static List<Button> Chips(Visual within)
    {
        return [.. within.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("chipSelect"))];
    }

    private static Border? EditorFor(Button chip)
    {
        // Walks up from the chip and returns the instrumentEditor Border held as a direct child by
        // the nearest ancestor Grid that has one.
        return (
            from grid in chip.GetVisualAncestors().OfType<Grid>()
            let editor = grid.GetVisualChildren().OfType<Border>().FirstOrDefault(b => b.Classes.Contains("instrumentEditor"))
            where editor != null
            select editor
        ).FirstOrDefault();
    }
}
