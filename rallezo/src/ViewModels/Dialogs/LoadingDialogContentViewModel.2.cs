/*
 * Runs one asynchronous action for a loading dialog and turns its outcome into a translated
 * message and a LoadingResult. The caller assigns ActionAsync and then awaits RunAction, which
 * keeps IsLoading true while the action runs and clears it on every path.
 */
using rallezo.Lang;
using rallezo.Services.Results;
using ReactiveUI;

namespace rallezo.ViewModels.Dialogs
{
    public class LoadingDialogContentViewModel : ViewModelBase
    {
        private readonly TranslationSource _translationSource;

        private bool _isLoading;
        private string _message = string.Empty;

        public LoadingDialogContentViewModel(TranslationSource translationSource)
        {
            _translationSource = translationSource;
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => this.RaiseAndSetIfChanged(ref _isLoading, value);
        }

        public string Message
        {
            get => _message;
            set => this.RaiseAndSetIfChanged(ref _message, value);
        }

        /// <summary>
        /// Must be set before RunAction is called. On success, the action's Data is used as a
        /// translation key, not as display text.
        /// </summary>
        public Func<Task<ServiceResult<string>>>? ActionAsync { get; set; }

        public async Task<LoadingResult> RunAction()
        {
            IsLoading = true;

            // With no action, this returns before the try block. The finally block never runs,
            // so IsLoading is cleared here.
            if(ActionAsync is null)
            {
                IsLoading = false;
                Message = _translationSource["NothingToLoadFailed"];
                return LoadingResult.Error;
            }

            try
            {
                ServiceResult<string> result = await ActionAsync();

                if(result.IsSuccess)
                {
                    string translationKey = result.Data!;
                    Message = _translationSource[translationKey];
                    return LoadingResult.Success;
                }
                else
                {
                    // Only the first error is shown. First throws if Errors is empty; that
                    // exception is caught below, so its message becomes Message.
                    Message = _translationSource.GetString(result.Errors.First());
                    return LoadingResult.Error;
                }
            }
            catch(Exception ex)
            {
                // Any exception from the action or from the translation lookup lands here, and its
                // raw, untranslated message is displayed.
                Message = ex.Message;
                return LoadingResult.Error;
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
