/*
 * Code-behind for the file naming screen that adds keyboard handling and pushes edits from section
 * rows back into their models. Key handlers run in the tunnel phase: Ctrl (Cmd on macOS) plus F, L
 * or D focuses the search box, focuses the instrumentation box or runs the duplicate command, and
 * Back or Delete in the file list runs the delete command and then restores the selection index.
 * Player count and doubling edits write straight to each row's SectionModel and then run the view
 * model's instrumentation string command.
 */
using System;
using System.Linq;
using System.Reactive;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using rallezo.ViewModels.FileNaming;

namespace rallezo.Views.FileNaming
{
    public partial class FileNamingView : ReactiveUI.Avalonia.ReactiveUserControl<FileNamingViewModel>
    {
        public FileNamingView()
        {
            this.InitializeComponent();
            // Tunnel routing lets this control see key presses before the focused child, so
            // shortcuts still fire while a text box has focus.
            this.AddHandler(KeyDownEvent, OnShortcutKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            Files.AddHandler(KeyDownEvent, OnFilesKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        }

        private void OnFilesKeyDown(object? sender, KeyEventArgs e)
        {
            if ((e.Key is Key.Back or Key.Delete) &&
                e.KeyModifiers == KeyModifiers.None &&
                ViewModel?.DeleteFileCommand is { } deleteCommand &&
                deleteCommand.CanExecute(null) &&
                Files.SelectedIndex >= 0)
            {
                var index = Files.SelectedIndex;
                deleteCommand.Execute(null);
                e.Handled = true;
                // Posted at Background priority so it runs after this handler returns. For
                // example, deleting the file at index 2 leaves index 2 selected, which now holds
                // the file that followed it.
                Dispatcher.UIThread.Post(() => Files.SelectedIndex = index, DispatcherPriority.Background);
            }
        }

        private void OnShortcutKeyDown(object? sender, KeyEventArgs e)
        {
            var commandModifier = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
            // An exact match is required, so Ctrl+Shift+F or any other extra modifier is ignored.
            if (e.KeyModifiers != commandModifier)
            {
                return;
            }

            switch (e.Key)
            {
                case Key.F:
                    // The search box is looked up by name among the visual descendants. If no
                    // match is found, FocusAndSelect returns false and the key stays unhandled.
                    e.Handled = FocusAndSelect(this.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(t => t.Name == "SearchComposer"));
                    break;
                case Key.L:
                    e.Handled = FocusAndSelect(txtInstrumentation);
                    break;
                case Key.D:
                    if (ViewModel?.DuplicateSelectedFilesCommand is { } duplicateCommand && duplicateCommand.CanExecute(null))
                    {
                        duplicateCommand.Execute(null);
                        e.Handled = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// The result becomes e.Handled, so a hidden or disabled box lets the key pass through
        /// unhandled.
        /// </summary>
        private static bool FocusAndSelect(TextBox? textBox)
        {
            if (textBox is null || !textBox.IsEffectivelyVisible || !textBox.IsEffectivelyEnabled)
            {
                return false;
            }

            textBox.Focus(Avalonia.Input.NavigationMethod.Tab, KeyModifiers.None);
            textBox.SelectAll();
            return true;
        }

        private void NumberOfPlayersInSection_LostFocus(object? sender, Avalonia.Input.FocusChangedEventArgs e)
        {
            if (sender is NumericUpDown nud)
            {
                if (nud.Value is null)
                {
                    // Resets an emptied box to 0 when it loses focus, so a null value is not left
                    // behind.
                    nud.Value = 0;
                }
            }
        }

        private void NumberOfPlayersInSection_ValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
        {
            if (sender is NumericUpDown nud && nud.DataContext is SectionViewModel vm)
            {
                var section = vm.SectionModel;
                // A null value counts as 0, and the decimal is truncated to an int. The comparison
                // skips the update when the model already holds that count.
                if (section is not null && section.NumberOfPlayersInSection != (int)(e.NewValue ?? 0))
                {
                    rallezo.Services.InstrumentsAndSections.SectionPlayerEditing.SetPlayerCount(section, (int)(e.NewValue ?? 0));
                    // Subscribe is needed because a ReactiveCommand's Execute does nothing until
                    // its observable is subscribed.
                    ViewModel?.UpdateInstrumentationStringCommand.Execute(section).Subscribe();
                }
            }
        }

        private void InstrumentDoublings_KeyUp(object? sender, KeyEventArgs e)
        {
            if (sender is TextBox tb && tb.DataContext is SectionViewModel vm)
            {
                var section = vm.SectionModel;
                if (section is not null)
                {
                    // Runs on every key release, so the model follows the text as it is typed, and
                    // null text is stored as an empty string.
                    section.InstrumentDoublings = tb.Text ?? "";
                    ViewModel?.UpdateInstrumentationStringCommand.Execute(section).Subscribe();
                }
            }
        }

        private void Binding(object? sender, TextInputEventArgs e)
        {

        }
    }
}
