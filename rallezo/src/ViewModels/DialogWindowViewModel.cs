/*
 * Wraps a dialog content view model for a dialog window and exposes Save and Cancel commands whose
 * results carry the outcome. Save returns the wrapped view model and Cancel returns null, so code
 * observing the command results can tell which button was used.
 */
using ReactiveUI;
using System.Reactive;

namespace rallezo.ViewModels
{
    public class DialogWindowViewModel : ViewModelBase
    {
        #region Members

        private DialogViewModelBase _dialogViewModel;
        private string _header;

        #endregion

        #region Constructors

        public DialogWindowViewModel(DialogViewModelBase dialogViewModel)
        {
            _dialogViewModel = dialogViewModel;
            // The header is copied once here, so later changes to the wrapped model's Header do
            // not reach this property.
            _header = dialogViewModel.Header;

            CancelCommand = ReactiveCommand.Create(Cancel);
            SaveCommand = ReactiveCommand.Create(Save);
        }

        #endregion

        #region Properties

        public DialogViewModelBase DialogViewModel
        {
            get => _dialogViewModel;
            set => this.RaiseAndSetIfChanged(ref _dialogViewModel, value);
        }

        public string Header
        {
            get => _header;
            set => this.RaiseAndSetIfChanged(ref _header, value);
        }

        public ReactiveCommand<Unit, DialogViewModelBase> CancelCommand { get; }

        private DialogViewModelBase Cancel()
        {
            return null;
        }

        public ReactiveCommand<Unit, DialogViewModelBase> SaveCommand { get; }

        private DialogViewModelBase Save()
        {
            return DialogViewModel;
        }

        #endregion
    }
}
