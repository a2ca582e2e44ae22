/*
 * Code-behind for a ReactiveUI control that edits per-section player counts and doublings and
 * sends a Ctrl+L (Cmd+L on macOS) shortcut to the instrumentation text box. Each edit writes into
 * the row's SectionViewModel.SectionModel and then runs the view model's
 * UpdateInstrumentationStringCommand with that model, so the summary is rebuilt from the changed
 * section.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using ReactiveUI.Avalonia;
using rallezo.ViewModels.FileNaming;
using rallezo.ViewModels.Tacet;
using rallezo.Services.InstrumentsAndSections;

namespace rallezo.Views.Tacet;

public partial class TacetView : ReactiveUserControl<TacetViewModel>
{
    public TacetView()
    {
        InitializeComponent(true);
        // Tunnel routing runs this before the focused child's handlers, so the shortcut works
        // while a spinner or text box has focus.
        AddHandler(InputElement.KeyDownEvent, OnShortcutKeyDown, RoutingStrategies.Tunnel);
    }

    private void OnShortcutKeyDown(object? sender, KeyEventArgs e)
    {
        var instrumentationFocusModifier = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
        // Exact equality means extra modifiers, such as Shift, do not match.
        if (e.KeyModifiers == instrumentationFocusModifier && e.Key == Key.L)
        {
            var instrumentationTextBox = txtInstrumentation;
            // When hidden or disabled, Handled stays false and the key keeps routing.
            if (instrumentationTextBox is { IsEffectivelyVisible: true, IsEffectivelyEnabled: true })
            {
                txtInstrumentation.Focus(NavigationMethod.Tab, KeyModifiers.None);
                txtInstrumentation.SelectAll();
                e.Handled = true;
            }
        }
    }

    private void NumberOfPlayersInSection_LostFocus(object? sender, FocusChangedEventArgs e)
    {
        if (sender is NumericUpDown numericUpDown)
        {
            if (!numericUpDown.Value.HasValue)
            {
                // A cleared spinner holds null, so this writes 0, which the value-changed handler
                // also treats as zero.
                numericUpDown.Value = 0;
            }
        }
    }

    private void NumberOfPlayersInSection_ValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (sender is NumericUpDown numericUpDown && numericUpDown.DataContext is SectionViewModel viewModel)
        {
            var model = viewModel.SectionModel;
            // The cast truncates, so 2.7 becomes 2.
            var count = (int)(e.NewValue ?? 0);
            if (model.NumberOfPlayersInSection != count)
            {
                SectionPlayerEditing.SetPlayerCount(model, count);
                // The command runs only once its result is subscribed.
                ViewModel?.UpdateInstrumentationStringCommand.Execute(model).Subscribe();
            }
        }
    }

    private void InstrumentDoublings_KeyUp(object? sender, KeyEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            if (textBox.DataContext is SectionViewModel viewModel)
            {
                var model = viewModel.SectionModel;
                // This runs on every key release, including arrow keys, and stores null text as
                // empty.
                model.InstrumentDoublings = textBox.Text ?? "";
                ViewModel?.UpdateInstrumentationStringCommand.Execute(model).Subscribe();
            }
        }
    }
}
