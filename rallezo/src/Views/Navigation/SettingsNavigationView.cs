/*
 * Code-behind for the settings navigation view: it loads the control from its markup and turns the
 * navigation pane's back request into the view model's cancel command, so the back button behaves
 * like Cancel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Styling;
using Avalonia.Media;
using FluentAvalonia.UI.Controls;
using FluentAvalonia.UI.Controls.Primitives;
using ReactiveUI.Avalonia;
using System;
using System.Reactive;
using rallezo.ViewModels.Navigation;
using rallezo.Converters;
using Projektanker.Icons.Avalonia;
using rallezo.Lang;

namespace rallezo.Views.Navigation;

public partial class SettingsNavigationView : ReactiveUserControl<SettingsNavigationViewModel>
{
    public SettingsNavigationView()
    {
        InitializeComponent();
    }

    private void NavView_BackRequested(object? sender, FANavigationViewBackRequestedEventArgs e)
    {
        // ReactiveUI's Execute only runs the command once it is subscribed, so Subscribe is needed
        // here; with no view model bound, the back request does nothing.
        ViewModel?.CancelCommand.Execute().Subscribe();
    }
}
