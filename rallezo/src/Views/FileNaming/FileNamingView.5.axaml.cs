/*
 * Code-behind for the file naming view. It writes edits to a section's player count and doublings
 * into that section's model, then asks the view model to rebuild the instrumentation string. It
 * also fills the quick-instrumentation command bar with one icon button per quick instrumentation.
 * The bar is built when it loads and rebuilt whenever the UpdateQuickInstrumentationButtons
 * interaction fires while the view is active; each rebuild clears the old buttons first, so
 * repeated calls don't pile up duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using FluentAvalonia.UI.Controls;
using rallezo.ViewModels.FileNaming;
using rallezo.Views.InstrumentsAndSections;
using ReactiveUI;
using ReactiveUI.Avalonia;
using rallezo.Interactions;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.QuickInstrumentations.Models;
using rallezo.ViewModels.Settings.Instrumentation;

namespace rallezo.Views.FileNaming;

public partial class FileNamingView : ReactiveUserControl<FileNamingViewModel>
{
    public FileNamingView()
    {
        InitializeComponent();
        this.WhenActivated(d =>
        {
            // The registration is disposed when the view deactivates, so only an active view
            // handles rebuild requests.
            d(Interactions.Interactions.UpdateQuickInstrumentationButtons.RegisterHandler(
                UpdateQuickInstrumentationsHandler));
        });
        QuickInstrumentationsCommandBar.Loaded += QuickInstrumentationsCommandBar_Loaded;
    }

    /// <summary>
    /// Returns null when the FlatIconFont resource is missing or isn't a FontFamily. iconHex must
    /// be hexadecimal or int.Parse throws; for example "41" parses to code point 65, giving the
    /// glyph "A".
    /// </summary>
    private FontIconSource? GetIcon(string iconHex)
    {
        if (TryGetResource("FlatIconFont", ActualThemeVariant, out var obj) is false) return null;
        if (obj is not FontFamily font || font == null) return null;

        int codePoint = int.Parse(iconHex,
            System.Globalization.NumberStyles.HexNumber);
        string glyph = char.ConvertFromUtf32(codePoint);
        return new FontIconSource
        {
            Glyph = glyph,
            FontFamily = font,
            FontSize = 48
        };
    }
    
    private void NumberOfPlayersInSection_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is not NumericUpDown numericUpDown) return;
        // An emptied box is put back to 0 when it loses focus.
        if (numericUpDown.Value.HasValue is false) numericUpDown.Value = 0;
    }
    
    private void NumberOfPlayersInSection_ValueChanged(object? sender, 
        NumericUpDownValueChangedEventArgs e)
    {
        if (sender is not NumericUpDown numericUpDown) return;
        if (numericUpDown.DataContext is not SectionViewModel viewModel) return;
        SectionModel? sectionModel = viewModel.SectionModel;
        // A null value counts as 0, and the decimal cast truncates, so 3.7 becomes 3.
        int newNumberOfPlayers = (int)(e.NewValue ?? 0);
        // The model and command are touched only on a real change, so setting the same count again
        // does no work.
        if(sectionModel != null && sectionModel.NumberOfPlayersInSection != newNumberOfPlayers)
        {
            sectionModel.NumberOfPlayersInSection = newNumberOfPlayers;
            // ReactiveCommand.Execute returns a cold observable; the command runs only once it is
            // subscribed.
            ViewModel?.UpdateInstrumentationStringCommand.Execute(sectionModel).Subscribe();
        }
    }
    
    private void InstrumentDoublings_KeyUp(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox textBox) return;
        if (textBox.DataContext is not SectionViewModel viewModel) return;
        SectionModel? sectionModel = viewModel.SectionModel;
        if (sectionModel == null) return;
        // Each key release copies the whole text, storing an empty string when the text is null.
        sectionModel.InstrumentDoublings = textBox.Text ?? "";
        ViewModel?.UpdateInstrumentationStringCommand.Execute(sectionModel).Subscribe();
    }
    
    private void Binding(object? sender, TextInputEventArgs e)
    {
        
    }

    private void UpdateQuickInstrumentationsHandler(
        IInteractionContext<IEnumerable<QuickInstrumentationModel>, System.Reactive.Unit>
            interaction)
    {
        var quickInstrumentationModels = interaction.Input;
        UpdateQuickInstrumentations();
        // Setting the output completes the interaction for whoever called Handle.
        interaction.SetOutput(System.Reactive.Unit.Default);
    }

    private void UpdateQuickInstrumentations()
    {
        // Nothing is built until DataContext is a FileNamingViewModel.
        if (DataContext is FileNamingViewModel viewModel)
        {
            if (QuickInstrumentationsCommandBar.PrimaryCommands.Any())
                QuickInstrumentationsCommandBar.PrimaryCommands.Clear();
            foreach (var qImodel in viewModel.QuickInstrumentations)
            {
                var icon = GetIcon(qImodel.Icon);
                // The button carries its model as both DataContext and command parameter, so the
                // label binding resolves against that same model.
                CommandBarButton button = new()
                {
                    DataContext = qImodel,
                    Command = viewModel.InsertQuickInstrumentationCommand,
                    CommandParameter = qImodel,
                    IconSource = icon,
                    VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                    [!CommandBarButton.LabelProperty] = new global::Avalonia.Data.Binding(
                        "CurrentCultureDisplayNameWithEnglishFallback")
                };
                QuickInstrumentationsCommandBar.PrimaryCommands.Add(button);
            }
        }
    }

    private void QuickInstrumentationsCommandBar_Loaded(object? sender, RoutedEventArgs e)
    {
        // Builds the initial set of buttons once the bar exists.
        UpdateQuickInstrumentations();
    }
}
