/*
 * Turns the view model's CanDeleteSelectedFile off while a TextBox or NumericUpDown has focus and
 * back on when it loses focus, and resets an emptied NumericUpDown to zero.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using rallezo.ViewModels;
using ReactiveUI;
using ReactiveUI.Avalonia;

namespace rallezo.Views;

public partial class PrintingView : ReactiveUserControl<PrintingViewModel>
{
    public PrintingView()
    {
        this.WhenActivated((Action<IDisposable> disposables) => { });
        InitializeComponent();
    }

    private void ListBoxField_GotFocus(object sender, GotFocusEventArgs e)
    {
        if (ViewModel is not null)
        {
            // Other senders leave the flag untouched.
            if (sender is TextBox || sender is NumericUpDown)
            {
                ViewModel.CanDeleteSelectedFile = false;
            }
        }
    }

    private void ListBoxField_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not null)
        {
            if (sender is TextBox || sender is NumericUpDown)
            {
                ViewModel.CanDeleteSelectedFile = true;
            }
        }

        // This runs even without a view model, so a cleared NumericUpDown still gets 0 on leaving.
        if (sender is NumericUpDown numeric)
        {
            if (numeric.Value is null)
            {
                numeric.Value = 0;
            }
        }
    }
}
