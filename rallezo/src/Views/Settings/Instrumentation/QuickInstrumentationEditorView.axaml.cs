/*
 * Code-behind for the instrumentation editor. Handlers on each section row's player-count spinner
 * and doublings box write the edited value straight into that row's section model, then ask the
 * screen's view model to rebuild the summary text. Because both controls bind one-way, these
 * handlers carry their edits back to the model.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using rallezo.Services.InstrumentsAndSections;
using rallezo.ViewModels.FileNaming;
using rallezo.ViewModels.Settings.Instrumentation;

namespace rallezo.Views.Settings.Instrumentation;

public partial class QuickInstrumentationEditorView : UserControl
{
    public QuickInstrumentationEditorView()
    {
        this.InitializeComponent();
    }

    private QuickInstrumentationEditorViewModel? ViewModel =>
        this.DataContext as QuickInstrumentationEditorViewModel;

    private void NumberOfPlayersInSection_LostFocus(object? sender, FocusChangedEventArgs e)
    {
        // A cleared spinner is set to 0 when focus leaves, so it never stays blank.
        if (sender is NumericUpDown { Value: null } nud)
        {
            nud.Value = 0;
        }
    }

    private void NumberOfPlayersInSection_ValueChanged(
        object? sender,
        NumericUpDownValueChangedEventArgs e
    )
    {
        if (sender is not NumericUpDown nud)
            return;
        if (nud.DataContext is not SectionViewModel svm)
            return;

        var model = svm.SectionModel;
        // A cleared spinner counts as 0 players.
        int newValue = (int)(e.NewValue ?? 0);

        // Skips unchanged values, such as the one-way binding pushing the model's own count back.
        if (model.NumberOfPlayersInSection == newValue)
            return;

        SectionPlayerEditing.SetPlayerCount(model, newValue);
        // ReactiveCommand.Execute returns a cold observable, so the rebuild runs only because of
        // Subscribe.
        ViewModel?.UpdateInstrumentationStringCommand.Execute(model).Subscribe();
    }

    private void InstrumentDoublings_KeyUp(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox tb)
            return;
        if (tb.DataContext is not SectionViewModel svm)
            return;

        var model = svm.SectionModel;
        // Runs on every key release, so the model follows the text keystroke by keystroke, with
        // null stored as empty.
        model.InstrumentDoublings = tb.Text ?? "";

        ViewModel?.UpdateInstrumentationStringCommand.Execute(model).Subscribe();
    }
}
