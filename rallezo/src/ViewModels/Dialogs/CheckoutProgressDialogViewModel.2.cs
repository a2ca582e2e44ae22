/*
 * Holds the message and busy flag for a checkout progress dialog. The dialog starts busy, and each
 * setter raises a ReactiveUI change notification only when the value differs.
 */
using rallezo.ViewModels;
using ReactiveUI;

namespace rallezo.ViewModels.Dialogs
{
    public class CheckoutProgressDialogViewModel : ViewModelBase
    {
        private string _message = "";
        private bool _isBusy = true;

        public string Message
        {
            get => _message;
            set => this.RaiseAndSetIfChanged(ref _message, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            set => this.RaiseAndSetIfChanged(ref _isBusy, value);
        }
    }
}
