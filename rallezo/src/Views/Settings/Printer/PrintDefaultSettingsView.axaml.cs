/*
 * Code-behind for the default print settings view: the flyout opening handlers build a
 * copy-numbers editor, taking its view model from the flyout target's data context or from the
 * view's own view model. The closed handler clears the content, so every opening builds a fresh
 * editor. A separate handler turns an emptied numeric field back into zero.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using rallezo.ViewModels.Printing;
using rallezo.ViewModels.Settings.Printer;
using rallezo.Views.Printing;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.Printer;

public partial class PrintDefaultSettingsView : ReactiveUserControl<PrintDefaultSettingsViewModel>
{
     public PrintDefaultSettingsView()
    {
        InitializeComponent();
    }


    private   void OnCopyNumbersOpening(object? sender, EventArgs e)
    {
        if (sender is not Flyout flyout)
            return;

        // Section rows and part override rows each supply their own editor view model; any other
        // data context leaves the flyout empty.
        DefaultsCopyNumbersViewModel? vm = flyout.Target?.DataContext switch
        {
            SectionPrintViewModel section        => section.CopyNumbers(),
            PartPrintOverrideViewModel partOver  => partOver.CopyNumbers(),
            _                                    => null,
        };

        flyout.Content = vm is not null
            ? new CopyNumbersEditorView { DataContext = vm }
            : null;
    }


    private     void OnSetAllCopyNumbersOpening(object? sender, EventArgs e)
    {
        if (sender is not Flyout flyout)
            return;
        
        if (ViewModel is null) return;
        var vm = ViewModel.SetAllCopyNumbers();
        // Hides the pop-up each time the apply command emits.
        vm.ApplyCommand?.Subscribe(_ => flyout.Hide());
        flyout.Content = new CopyNumbersEditorView { DataContext = vm };
    }

    private     void OnCopyNumbersClosed(object? sender, EventArgs e)
    {
        if (sender is Flyout f)
            f.Content = null;
    }
    private   void NumericUpDown_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is NumericUpDown nud)
        {
            // Null means the user cleared the field, so it holds zero once focus leaves.
            if (nud.Value is null)
            {
                nud.Value = 0;
            }
        }
    }
}
