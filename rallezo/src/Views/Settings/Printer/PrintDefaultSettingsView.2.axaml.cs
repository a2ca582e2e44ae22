/*
 * Handles the copy-numbers flyouts: opening one runs the view model's SetAllPartsCopyNumber, and
 * closing one detaches SetSectionCopies from each row's NumericUpDown.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.VisualTree;
using ReactiveUI.Avalonia;
using rallezo.Controls;
using rallezo.ViewModels.Settings.Printer;


namespace rallezo.Views.Settings.Printer;

public partial class PrintDefaultSettingsView : ReactiveUserControl<PrintDefaultSettingsViewModel>
{
    private void OnSetAllCopyNumbersOpening(object? sender, EventArgs e)
    {
        if(ViewModel is PrintDefaultSettingsViewModel viewModel)
            viewModel.SetAllPartsCopyNumber();
    }
    
    private void OnCopyNumbersClosed(object? sender, EventArgs e)
    {
        for (var i = 0; i < Parts.Items.Count; i++)
        {
            // Rows without a realized container yield null and are skipped.
            var listBoxItem = Parts.ContainerFromIndex(i) as ListBoxItem;
            var checkbox = listBoxItem?.FindDescendantOfType<NumericUpDown>();

            // Removing a handler that isn't attached does nothing, so repeated closes are
            // harmless.
            if (checkbox is not null)
                checkbox.ValueChanged -= SetSectionCopies;
        }
    }
}
