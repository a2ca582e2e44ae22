/*
 * Runs one asynchronous service call while the dialog shows a loading state, then turns the
 * outcome into a translated message and a LoadingResult. The caller sets ActionAsync before
 * calling RunAction; IsLoading is true only while the call runs.
 */
using System;
using System.Threading.Tasks;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.Results;
using ReactiveUI;

namespace rallezo.ViewModels.Dialogs;

public class LoadingDialogContentViewModel(TranslationSource translationSource) : ViewModelBase
{
    private bool _isLoading;

    public bool IsLoading
    {
        get => _isLoading;
        set => this.RaiseAndSetIfChanged(ref _isLoading, value);
    }

    private string _message = string.Empty;

    public string Message
    {
        get => _message;
        set => this.RaiseAndSetIfChanged(ref _message, value);
    }

    /// <summary>
    /// An action delegate wrapping the action to perform inside the loading dialog.
    /// </summary>
    public Func<Task<ServiceResult<string>>>? ActionAsync { get; set; }

    public async Task<LoadingResult> RunAction()
    {
        // With no action to run, an error is reported straight away without IsLoading ever
        // becoming true.
        if (ActionAsync is null)
        {
            Message = translationSource["NothingToLoadFailed"];
            IsLoading = false;
            return LoadingResult.Error;
        }

        IsLoading = true;

        try
        {
            var result = await ActionAsync.Invoke();

            if (result.IsSuccess)
            {
                // On success the returned data is used as a translation key, not as display text.
                var message = result.Data;
                Message = translationSource[message];

                return LoadingResult.Success;
            }

            // Only the first error is shown; ErrorsOrUnknown is relied on to supply at least one
            // entry, even when the result carries none.
            var error = Notifier.ErrorsOrUnknown(result.Errors)[0];
            Message = translationSource.GetString(error);
            return LoadingResult.Error;
        }
        catch (Exception e)
        {
            // Exceptions from the action become an error message rather than propagating to the
            // caller.
            Message = Notifier.Reason(translationSource, e);
            return LoadingResult.Error;
        }
        finally
        {
            // Runs on every path that reaches the try block, including after an exception, so the
            // loading state is always cleared.
            IsLoading = false;
        }
    }
}
