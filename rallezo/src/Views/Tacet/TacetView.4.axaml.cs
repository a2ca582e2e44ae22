/*
 * Code-behind that keeps the tacet view's controls in step with its view model. Edits to a
 * section's player count or doublings are written straight into that section's model, and the
 * instrumentation-string command is then run for it. The quick-instrumentation command bar is
 * rebuilt from the view model's list in two cases: when the bar loads, and whenever the view model
 * raises the shared interaction while the view is active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using FluentAvalonia.UI.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using ReactiveUI.Avalonia;
using Avalonia;
using rallezo.Behaviors;
using rallezo.Controls;
using rallezo.Helpers;
using rallezo.Interactions;
using rallezo.Services.DataExport;
using rallezo.Services.FileSystem;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.PersistentState.Models;
using rallezo.Services.QuickInstrumentations.Models;
using rallezo.Services.SheetMusic;
using rallezo.Services.Sheets.Models;
using rallezo.Services.Sheets.Models.FilenameTokens;
using rallezo.ViewModels;
using rallezo.ViewModels.FileNaming;
using rallezo.ViewModels.Settings.Instrumentation;
using rallezo.ViewModels.Tacet;
using ReactiveUI;

namespace rallezo.Views.Tacet;

public partial class TacetView : ReactiveUserControl<TacetViewModel>
{
    public TacetView()
    {
        InitializeComponent();
        // The handler registration is disposed when the view deactivates, so a hidden view stops
        // rebuilding its bar.
        this.WhenActivated(d =>
        {
            d(Interactions.Interactions.UpdateQuickInstrumentationButtons.RegisterHandler(UpdateQuickInstrumentationsHandler));
        });
        // Loaded supplies the first build, before any interaction has been raised.
        QuickInstrumentationsCommandBar.Loaded += QuickInstrumentationsCommandBar_Loaded;
    }
    
    private FontIconSource? GetIcon(string iconHex)
    {
        // Returns null if the font resource is missing or is not a FontFamily, leaving the button
        // without an icon.
        if (!TryGetResource("FlatIconFont", ActualThemeVariant, out var font ))
        {
            return null;
        }
        
        if (font is not FontFamily fontFamily)
        {
            return null;
        }
            
        // The icon string is read as a hex code point, so "41" becomes 0x41, which is "A". Invalid
        // hex or an out-of-range code point throws here.
        var iconChar = char.ConvertFromUtf32(int.Parse(iconHex, System.Globalization.NumberStyles.HexNumber));
        var iconSource = new FontIconSource 
        { 
            Glyph = iconChar,
            FontFamily = fontFamily,
            FontSize = 48
        };

        return iconSource;
    }
    
    private void NumberOfPlayersInSection_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is NumericUpDown numericUpDown )
        {
            if (!numericUpDown.Value.HasValue)
            {
                // An emptied box is reset to 0 rather than left blank.
                numericUpDown.Value = 0;
            }
        }
    }
    
    private void NumberOfPlayersInSection_ValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (sender is NumericUpDown numericUpDown &&
            numericUpDown.DataContext is SectionViewModel sectionViewModel)
        {
            var sectionModel = sectionViewModel.SectionModel;
            // A null value counts as 0, and the cast truncates, so 3.7 is stored as 3. The command
            // runs only when the stored count actually changes.
            if (sectionModel.NumberOfPlayersInSection != (int)(e.NewValue ?? 0))
            {
                sectionModel.NumberOfPlayersInSection = (int)(e.NewValue ?? 0);
                // ReactiveCommand.Execute returns a cold observable, so Subscribe is what actually
                // runs the command.
                ViewModel?.UpdateInstrumentationStringCommand.Execute(sectionModel).Subscribe();
            }
        }   
    }

    private void InstrumentDoublings_KeyUp(object? sender, KeyEventArgs e)
    {
        if (sender is TextBox textBox && 
            textBox.DataContext is SectionViewModel sectionViewModel)
        {
            var sectionModel = sectionViewModel.SectionModel;
            // Runs on every key release, so the model and instrumentation string follow each
            // keystroke. A null text is stored as an empty string.
            sectionModel.InstrumentDoublings = textBox.Text ?? "";
            ViewModel?.UpdateInstrumentationStringCommand.Execute(sectionModel).Subscribe();
        }
        
    }
    
    private void UpdateQuickInstrumentationsHandler(IInteractionContext<IEnumerable<QuickInstrumentationModel>, Unit> interaction)
    {
        // The interaction's input is ignored; the buttons are rebuilt from the view model's own
        // collection instead.
        _ = interaction.Input;
        UpdateQuickInstrumentations();
        // The output must be set to complete the interaction for whoever raised it.
        interaction.SetOutput(Unit.Default);
    }
    
    private void UpdateQuickInstrumentations()
    {
        
        // Does nothing if the DataContext is not a TacetViewModel.
        if (DataContext is TacetViewModel tacetViewModel)
        {
            if (QuickInstrumentationsCommandBar.PrimaryCommands.Any())
            {
                // The bar is cleared before rebuilding, so repeated calls never duplicate buttons.
                QuickInstrumentationsCommandBar.PrimaryCommands.Clear();
            }

            foreach (var quickInstrumentation in tacetViewModel.QuickInstrumentations)
            {
                var icon = GetIcon(quickInstrumentation.Icon);
                var commandBarButton = new CommandBarButton
                {
                    DataContext = quickInstrumentation,
                    Command = tacetViewModel.InsertQuickInstrumentationCommand,
                    CommandParameter = quickInstrumentation,
                    IconSource =  icon
                };
                // The label resolves against the button's DataContext, which is the quick
                // instrumentation itself.
                commandBarButton.Bind(CommandBarButton.LabelProperty,
                    new Binding("CurrentCultureDisplayNameWithEnglishFallback"));
                QuickInstrumentationsCommandBar.PrimaryCommands.Add(commandBarButton);
            }   
        }
    }
    
    private void QuickInstrumentationsCommandBar_Loaded(object? sender, RoutedEventArgs e)
    {
        UpdateQuickInstrumentations();
    }
}
