/*
 * Code-behind for a ReactiveUI control typed to the settings host view model; construction loads
 * the paired markup that shows the current page.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Markup.Xaml;

using rallezo.ViewModels.Navigation;

using ReactiveUI.Avalonia;

namespace rallezo.Views.Navigation;

public partial class SettingsNavigationHostView : ReactiveUserControl<SettingsNavigationHostViewModel>
{
    public SettingsNavigationHostView()
    {
        this.InitializeComponent();
    }
}
