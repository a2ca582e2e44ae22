/*
 * Code-behind for a ReactiveUI Avalonia control that runs its view model's close command when the
 * navigation view asks to go back.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using FluentAvalonia.UI.Controls;
using System;
using System.Reactive.Disposables;
using ReactiveUI;
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Navigation;
using rallezo.Views.Abstracts;
using System.Reactive;

namespace rallezo.Views.Navigation;

public partial class AccountNavigationView : ReactiveUserControl<AccountNavigationViewModel>
{
    public AccountNavigationView()
    {
        InitializeComponent();
    }

    private void NavView_BackRequested(object? sender, NavigationViewBackRequestedEventArgs e)
    {
        // Execute only runs the command once subscribed; with no view model bound, nothing
        // happens.
        ViewModel?.CloseCommand.Execute().Subscribe();
    }
}
