/*
 * Startup screen whose bindable message starts as "Loading..." and raises a change notification
 * whenever it is replaced.
 */
using rallezo.ViewModels.Navigation;
using ReactiveUI;

namespace rallezo.ViewModels.Home
{
    public sealed class StartupLoadingViewModel : NavigationViewModelBase
    {
        private string _message = "Loading...";

        public string Message
        {
            get => _message;
            set => this.RaiseAndSetIfChanged(ref _message, value);
        }
    }
}
