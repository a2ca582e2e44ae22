/*
 * Turns the settings navigation view's back request into running the view model's cancel command.
 */
using System;
using FluentAvalonia.UI.Controls;
using rallezo.ViewModels.Navigation;
using ReactiveUI.Avalonia;
using System.Reactive.Linq;

namespace rallezo.Views.Navigation;

public partial class SettingsNavigationView : ReactiveUserControl<SettingsNavigationViewModel>
{
    private void NavView_BackRequested(object? sender, NavigationViewBackRequestedEventArgs e)
    {
        // Without a bound view model, a back request does nothing.
        if (ViewModel == null)
            return;

        // Execute only runs the command once subscribed, so Subscribe triggers it.
        ViewModel.CancelCommand.Execute().Subscribe();
    }

    public SettingsNavigationView()
    {
        InitializeComponent();
    }
}
