/*
 * Loads the splash window's markup, then calls the view model's RequestClose once the window
 * closes.
 */
using Avalonia.Controls;
using rallezo.ViewModels;
using ReactiveUI.Avalonia;

namespace rallezo.Views;

public partial class SplashWindow : ReactiveWindow<SplashWindowViewModel>
{
    public SplashWindow()
    {
        InitializeComponent();
        // Skipped silently if DataContext is null or not a SplashWindowViewModel.
        Closed += (_, _) => (DataContext as SplashWindowViewModel)?.RequestClose();
    }
}
