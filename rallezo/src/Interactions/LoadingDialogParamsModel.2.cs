/*
 * Holds the inputs for the loading dialog: its content view model, titles for the loading, success
 * and error states, a close caption, and whether to close on success. Any null text is replaced by
 * a translated default when the object is built.
 */
using rallezo.Lang;
using rallezo.ViewModels.Dialogs;

namespace rallezo.Interactions;

public class LoadingDialogParamsModel
{
    /// <summary>
    /// Unlike the other members, this is get-only, so it is fixed at construction.
    /// </summary>
    public bool AutoCloseOnSuccess { get; }

    public LoadingDialogContentViewModel Content;
    public string? CloseButtonText;
    public string? LoadingTitle;
    public string? SuccessTitle;
    public string? ErrorTitle;

    public LoadingDialogParamsModel(TranslationSource translationSource, LoadingDialogContentViewModel content,
                                    string? loadingTitle = null, string? successTitle = null, string? errorTitle = null, 
                                    string? closeButtonText = null, bool autoCloseOnSuccess = false)
    {
        Content = content;
        CloseButtonText = closeButtonText ?? translationSource["Close"];
        SuccessTitle = successTitle ?? translationSource["Success"];
        ErrorTitle = errorTitle ?? translationSource["Error"];
        LoadingTitle = loadingTitle ?? translationSource["Loading"];
        AutoCloseOnSuccess = autoCloseOnSuccess;
    }
}
