/*
 * Code-behind that hosts a StartupLoadingViewModel through ReactiveUI's typed user control base.
 */
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Home;

namespace rallezo.Views.Home;

public partial class StartupLoadingView : ReactiveUserControl<StartupLoadingViewModel>
{
    public StartupLoadingView()
    {
        // Loads the control's markup-defined content.
        InitializeComponent();
    }
}
