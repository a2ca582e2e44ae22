/*
 * Screen shown after a failed licence check; its only action runs the retry task supplied by the
 * caller through a command.
 */
using System.Reactive;
using rallezo.ViewModels.Navigation;
using ReactiveUI;

namespace rallezo.ViewModels.Home
{
    public sealed class LicenseCheckFailedViewModel : NavigationViewModelBase
    {
        public LicenseCheckFailedViewModel(Func<Task> retry)
        {
            RetryCommand = ReactiveCommand.CreateFromTask(retry);
        }

        public ReactiveCommand<Unit, Unit> RetryCommand { get; }
    }
}
