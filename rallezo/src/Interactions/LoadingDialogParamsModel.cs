/*
 * Holds the content view model and captions for a loading dialog. Any caption left null is
 * replaced by a translated default when the model is built.
 */
using rallezo.Lang;
using rallezo.ViewModels.Dialogs;

namespace rallezo.Interactions;

public class LoadingDialogParamsModel(
    TranslationSource translationSource,
    LoadingDialogContentViewModel content,
    string? loadingTitle = null,
    string? successTitle = null,
    string? errorTitle = null,
    string? closeButtonText = null,
    bool autoCloseOnSuccess = false)
{
    public LoadingDialogContentViewModel Content = content;
    /// <summary>
    /// The defaults are looked up once here, so a later language change does not alter them.
    /// </summary>
    public string? CloseButtonText = closeButtonText ?? translationSource["Close"];
    public string? LoadingTitle = loadingTitle ?? translationSource["Loading"];
    public string? SuccessTitle = successTitle ?? translationSource["Success"];
    public string? ErrorTitle = errorTitle ?? translationSource["Error"];
    public bool AutoCloseOnSuccess { get; } = autoCloseOnSuccess;
}
