/*
 * Connects the printing screen's keyboard, focus and flyout handling to its view model. The
 * constructor adds tunnel handlers to the control and to the file list. Shortcuts map key chords
 * to view-model commands. Enter in a row field scrolls to the next or previous row, then moves
 * focus to the field in the same position there. Copy-number flyouts build a fresh editor each
 * time they open and release it on close. Field and editor focus changes switch
 * CanDeleteSelectedFile, and closing a flyout works it out again from the current focus.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using rallezo.Services.FileNaming.Models;
using rallezo.ViewModels;
using rallezo.ViewModels.Printing;
using rallezo.Views.Printing;
using ReactiveUI;
using ReactiveUI.Avalonia;
using System;
using System.Linq;
using System.Collections.Generic;


namespace rallezo.Views;

public partial class PrintingView : ReactiveUserControl<PrintingViewModel>
{
    public PrintingView()
    {
        this.WhenActivated((Action<IDisposable> disposables) => { });
        InitializeComponent();

        // Window-wide keyboard shortcuts (Cmd on macOS, Ctrl elsewhere)
        // - ⌘P  Print
        // - ⌘S  Save Metadata
        // - ⌘ Shift N  Number all files, or un-number them once all are numbered
        AddHandler(KeyDownEvent, OnShortcutKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);

        // Pressing Enter/Shift+Enter in a file field crosses files, landing the cursor in the same field of the
        // next/previous file. The handlers live on the list, which owns the rows, because a keydown is only reported
        // by the focused element or one of its ancestors.
        Files.AddHandler(KeyDownEvent, OnFieldKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);

        // Tabbing into a field of another row selects that row.
        Files.AddHandler(GotFocusEvent, OnFieldGotFocus, RoutingStrategies.Bubble, handledEventsToo: false);
    }

    private void OnShortcutKeyDown(object? sender, KeyEventArgs e)
    {
        var modifier = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
        var vm = ViewModel;
        if (vm is null) return;

        // Modifiers must match exactly, so Ctrl+Shift+P does not print. On Windows, Ctrl+Shift+N
        // picks the third arm and passes !AllNumbered: when every file is numbered it passes
        // false, which un-numbers them.
        var (command, parameter) = (e.Key, e.KeyModifiers) switch
        {
            (Key.P, var m) when m == modifier => ((System.Windows.Input.ICommand?)vm.PrintCommand, (object?)null),
            (Key.S, var m) when m == modifier => (vm.SaveMetadataCommand, null),
            (Key.N, var m) when m == (modifier | KeyModifiers.Shift) => (vm.NumberAllCommand, !vm.AllNumbered),
            _ => (null, null)
        };

        // Unmatched keys are left unhandled, so they keep tunnelling to the focused element.
        if (command is null) return;
        if (command.CanExecute(parameter)) command.Execute(parameter);
        // The key is marked handled even when CanExecute is false, so a disabled shortcut is still
        // swallowed.
        e.Handled = true;
    }

    private void OnFieldGotFocus(object? sender, FocusChangedEventArgs e)
    {
        // Mouse and programmatic focus stay put so clicking inside the selected row's editors doesn't re-select it.
        if (e.NavigationMethod != NavigationMethod.Tab) return;
        // Only rows that are not yet selected are changed. The true argument lets the source
        // itself count when it is the ListBoxItem.
        if (e.Source is not Visual visual || visual.FindAncestorOfType<ListBoxItem>(true) is not { IsSelected: false } item) return;
        if (Files.IndexFromContainer(item) is var index and >= 0) Files.SelectedIndex = index;
    }

    private void OnFieldKeyDown(object? sender, KeyEventArgs e)
    {
        // Only plain Enter or Shift+Enter qualify; Ctrl+Enter and other chords pass through to the
        // field.
        if (e.Key != Key.Enter || (e.KeyModifiers & ~KeyModifiers.Shift) != 0
            || e.Source is not Visual visual
            || visual.FindAncestorOfType<ListBoxItem>(true) is not { } row
            || Field(visual) is not { } field) return;

        // The column is the field's position among the row's fields in visual order. For example,
        // with focus in the row's second field at row 3, Shift+Enter gives column 1 and index 2.
        var column = Fields(row).IndexOf(field);
        var index = Files.IndexFromContainer(row) + (e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1);
        // Enter on the last row, or Shift+Enter on the first, returns without setting Handled, so
        // the field still receives the key.
        if (column < 0 || index < 0 || index >= Files.ItemCount) return;

        e.Handled = true;
        Files.ScrollIntoView(index);

        // The target row may have no container until the scroll has realized it.
        Dispatcher.UIThread.Post(() =>
        {
            if (Files.ContainerFromIndex(index) is not ListBoxItem item) return;
            var fields = Fields(item);
            // The target row may have fewer fields than the source row; in that case focus stays
            // where it is.
            if (column >= fields.Count) return;

            Files.SelectedIndex = index;
            // When the field is a NumericUpDown, the text inside it is selected through its first
            // descendant TextBox.
            fields[column].Focus(NavigationMethod.Tab);
            (fields[column] as TextBox ?? fields[column].GetVisualDescendants().OfType<TextBox>().FirstOrDefault())?.SelectAll();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// A NumericUpDown counts as one field and its inner TextBox is excluded, so column positions
    /// line up across rows.
    /// </summary>
    private static List<Control> Fields(ListBoxItem row) => row
        .GetVisualDescendants()
        .OfType<Control>()
        .Where(c => c is NumericUpDown || c is TextBox && c.FindAncestorOfType<NumericUpDown>() is null)
        .ToList();

    /// <summary>
    /// The enclosing NumericUpDown takes precedence, so a keydown from its inner TextBox maps to
    /// the same entry that Fields lists.
    /// </summary>
    private static Control? Field(Visual source) =>
        (source.FindAncestorOfType<NumericUpDown>(true) as Control)
        ?? source.FindAncestorOfType<TextBox>(true);

    private void OnCopyNumbersOpening(object? sender, EventArgs e)
    {
        // The flyout's target sits in the file's row, so its data context is the file.
        if (sender is Flyout { Target: { DataContext: FileModel file } } flyout
            && ViewModel is { } vm)
        {
            // Reopening for another file would leak the previous editor's subscriptions otherwise.
            ((flyout.Content as Control)?.DataContext as IDisposable)?.Dispose();
            // The editor's focus handlers block deleting the selected file while the copy numbers
            // are being edited.
            var editor = new CopyNumbersEditorView { DataContext = vm.CopyNumbersFor(file) };
            editor.GotFocus += ListBoxField_GotFocus;
            editor.LostFocus += ListBoxField_LostFocus;
            flyout.Content = editor;
        }
    }

    private void OnCopyNumbersClosed(object? sender, EventArgs e)
    {
        // Dispose the per-file view model's subscriptions and release it and its view; the next file's flyout
        // builds fresh ones.
        if (sender is Flyout flyout)
        {
            ((flyout.Content as Control)?.DataContext as IDisposable)?.Dispose();
            flyout.Content = null;
        }
        // The editor's GotFocus can leave deletion blocked after the flyout closes, so the flag is
        // recomputed from whatever now holds focus.
        AllowDeleteUnlessListFieldHasFocus();
    }

    private void OnSetAllCopyNumbersOpening(object? sender, EventArgs e)
    {
        if (sender is Flyout flyout
            && ViewModel is { } vm)
        {
            var viewModel = vm.SetAllCopyNumbers();
            // Each execution of Apply closes the flyout.
            viewModel.ApplyCommand?.Subscribe(_ => flyout.Hide());

            var editor = new CopyNumbersEditorView { DataContext = viewModel };
            editor.GotFocus += ListBoxField_GotFocus;
            editor.LostFocus += ListBoxField_LostFocus;
            flyout.Content = editor;
        }
    }

    private void OnSetAllCopyNumbersClosed(object? sender, EventArgs e)
    {
        // Release the editor so the view model it holds can be collected; reopening builds a new one.
        if (sender is Flyout flyout) flyout.Content = null;
        // This follows the same recheck as the per-file flyout, so deletion is not left blocked
        // once the editor is gone.
        AllowDeleteUnlessListFieldHasFocus();
    }

    private void ListBoxField_GotFocus(object? sender, FocusChangedEventArgs e)
    {
        // The sender is the control the handler was attached to, so a CopyNumbersEditorView counts
        // as a field as a whole.
        if (ViewModel is not null && IsListBoxField(sender))
        {
            ViewModel.CanDeleteSelectedFile = false;
        }
    }

    private void ListBoxField_LostFocus(object? sender, FocusChangedEventArgs e)
    {
        if (ViewModel is not null && IsListBoxField(sender))
        {
            ViewModel.CanDeleteSelectedFile = true;
        }

        // An emptied number box falls back to 0.
        if (sender is NumericUpDown { Value: null } empty) empty.Value = 0;
    }

    private static bool IsListBoxField(object? sender) => sender is TextBox or NumericUpDown or ComboBox or CopyNumbersEditorView;

    private void AllowDeleteUnlessListFieldHasFocus()
    {
        if (ViewModel is not null)
        {
            var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Visual;
            // Deletion is re-enabled when nothing is focused, when focus is outside the file list,
            // or when the focused element is not a field type.
            if (focused is null || !Files.IsVisualAncestorOf(focused) || !IsListBoxField(focused))
            {
                ViewModel.CanDeleteSelectedFile = true;
            }
        }
    }
}
