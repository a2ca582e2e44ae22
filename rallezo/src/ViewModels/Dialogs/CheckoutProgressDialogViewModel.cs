/*
 * Holds the status text and busy flag of the checkout progress dialog; both notify on change so
 * the dialog can update while the checkout runs.
 */
using ReactiveUI;

namespace rallezo.ViewModels.Dialogs;

/// <summary>
/// View model for the in-app progress dialog shown while a checkout is in progress.
/// </summary>
public class CheckoutProgressDialogViewModel : ViewModelBase
{
    private string _message = "";
    public string Message
    {
        get => _message;
        set => this.RaiseAndSetIfChanged(ref _message, value);
    }

    /// <summary>
    /// Starts true so the progress ring shows as soon as the dialog opens; a caller must clear it
    /// to stop it.
    /// </summary>
    private bool _isBusy = true;

    /// <summary>
    /// When <c>true</c> the progress ring is shown.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        set => this.RaiseAndSetIfChanged(ref _isBusy, value);
    }
}
