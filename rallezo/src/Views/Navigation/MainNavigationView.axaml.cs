/*
 * Code-behind that stops footer entries from staying selected: when a settings or account footer
 * item is chosen, the highlight moves back to the view model's selected tab.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using rallezo.Controls;
using rallezo.Converters;
using FluentAvalonia.UI.Controls;
using FluentAvalonia.UI.Controls.Primitives;
using rallezo.ViewModels;
using rallezo.ViewModels.Navigation;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Navigation;

public partial class MainNavigationView : ReactiveUserControl<MainNavigationViewModel>
{
    public MainNavigationView()
    {
        InitializeComponent();
        // NavView exists only after InitializeComponent, so the handler is attached here.
        NavView.SelectionChanged += OnSelectionChanged;
    }

    private void OnSelectionChanged(object? sender, FANavigationViewSelectionChangedEventArgs e)
    {
        if (e.SelectedItem is SettingsFooterViewModel or AccountFooterViewModel)
        {
            // Posted so the reset runs after the current selection change completes. If no tab is
            // selected, the footer entry stays highlighted.
            Dispatcher.UIThread.Post(() =>
            {
                var hamburger = ViewModel?.SelectedTabViewModel;
                if (hamburger is not null)
                    NavView.SelectedItem = hamburger;
            });
        }
    }
}
