/*
 * Holds a startup status message for binding, starting at "Loading..." and raising change
 * notifications when replaced.
 */
using ReactiveUI;
using rallezo.ViewModels.Navigation;

namespace rallezo.ViewModels.Home;

public sealed class StartupLoadingViewModel : NavigationViewModelBase
{
    private string _message = "Loading...";

    public string Message
    {
        get => _message;
        set => this.RaiseAndSetIfChanged(ref _message, value);
    }
}
