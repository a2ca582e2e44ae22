/*
 * Code-behind for the host view; the markup supplies its layout and bindings.
 */
using ReactiveUI.Avalonia;

namespace rallezo.Views.Navigation
{
    public partial class MainNavigationHostView : ReactiveUserControl<rallezo.ViewModels.Navigation.MainNavigationHostViewModel>
    {
        public MainNavigationHostView()
        {
            // Builds the markup's KeptViewsHost, bound to ContentViewModel.
            InitializeComponent();
        }
    }
}
