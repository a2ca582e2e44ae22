/*
 * Builds the pane from markup and runs the view model's close command when back is pressed.
 */
using System;
using rallezo.ViewModels.Navigation;
using FluentAvalonia.UI.Controls;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Navigation;

public partial class AccountNavigationView : ReactiveUserControl<AccountNavigationViewModel>
{
    public AccountNavigationView()
    {
        InitializeComponent();
    }

    private void NavView_BackRequested(object? sender, FANavigationViewBackRequestedEventArgs e)
    {
        // Execute runs only once subscribed; without a view model nothing happens.
        ViewModel?.CloseCommand.Execute().Subscribe();
    }
}
