/*
 * Code-behind for a ReactiveUI control typed to MainNavigationViewModel; the constructor loads its
 * XAML-declared layout.
 */
using FluentAvalonia.UI.Controls;
using ReactiveUI.Avalonia;

using rallezo.ViewModels.Navigation;

namespace rallezo.Views.Navigation;

public partial class MainNavigationView : ReactiveUserControl<MainNavigationViewModel>
{
    public MainNavigationView()
    {
        InitializeComponent();
    }
}
