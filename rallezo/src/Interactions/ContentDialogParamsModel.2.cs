/*
 * Carries the settings for a content dialog whose body is a value of type T: button enablement and
 * captions, the default button, the title, sizing hints and a DialogType. The public constructor
 * takes everything as optional arguments. The static Error, Success and Confirm factories fill in
 * translated defaults for plain string messages. Instances are the request side of the dialog
 * interactions in Interactions, and their fields stay public and mutable.
 */
using FluentAvalonia.UI.Controls;
using rallezo.Lang;

namespace rallezo.Interactions;

public class ContentDialogParamsModel<T>
{
    #region Public Members

    public bool IsPrimaryButtonEnabled;
    public bool IsSecondaryButtonEnabled;
    public ContentDialogButton DefaultButton;
    public string? PrimaryButtonText;
    public string? SecondaryButtonText;
    public string? CloseButtonText;
    public bool FullSizeDesired;
    public string? Title;
    public T? Content;
    public DialogType DialogType;
    /// <summary>
    /// The three sizing hints stay null unless the caller passes them, and none of the factories
    /// set them.
    /// </summary>
    public double? PreferredWidth;
    public double? MaxWidth;
    public double? MaxHeight;

    #endregion

    /// <summary>
    /// Builds a close-only error dialog. Both action buttons are disabled, Close is the default,
    /// and the title falls back to the translated "Error" text when none is given. Translations are
    /// looked up once here, so a later culture change does not alter an existing instance.
    /// </summary>
    public static ContentDialogParamsModel<string> Error(TranslationSource translationSource, string errorMessage, string? title = null)
    {
        return new ContentDialogParamsModel<string>(translationSource, title ?? translationSource["Error"], errorMessage, isPrimaryButtonEnabled: false,
                                                    isSecondaryButtonEnabled: false, defaultButton: ContentDialogButton.Close,
                                                    primaryButtonText: null, secondaryButtonText: null,
                                                    closeButtonText: translationSource["Close"], dialogType: DialogType.Error);
    }

    /// <summary>
    /// Same shape as Error, but it is tagged DialogType.Success and closed with the translated "OK"
    /// caption.
    /// </summary>
    public static ContentDialogParamsModel<string> Success(TranslationSource translationSource, string message, string? title = null)
    {
        return new ContentDialogParamsModel<string>(translationSource, title ?? translationSource["Success"], content: message, isPrimaryButtonEnabled: false,
                                                    isSecondaryButtonEnabled: false, defaultButton: ContentDialogButton.Close,
                                                    primaryButtonText: null, secondaryButtonText: null,
                                                    closeButtonText: translationSource["OK"], dialogType: DialogType.Success);
    }

    /// <summary>
    /// Builds a yes/no prompt: the primary button is enabled and default, there is no secondary
    /// button, and DialogType stays None. For example, Confirm(ts, msg) yields primary "Yes", close
    /// "No" and a title from the "AreYouSure" key.
    /// </summary>
    public static ContentDialogParamsModel<string> Confirm(TranslationSource translationSource, string message, string? title = null,
                                                                 string? primaryButtonText = null, string? closeButtonText = null)
    {
        return new ContentDialogParamsModel<string>(translationSource, title ?? translationSource["AreYouSure"], content: message,
                                                    isPrimaryButtonEnabled: true, isSecondaryButtonEnabled: false, defaultButton: ContentDialogButton.Primary,
                                                    primaryButtonText: primaryButtonText ?? translationSource["Yes"], secondaryButtonText: null,
                                                    closeButtonText: closeButtonText ?? translationSource["No"]);
    }

    /// <summary>
    /// Copies each argument into its field without substitution, so null captions stay null. Only
    /// the factories supply translated text.
    /// </summary>
    public ContentDialogParamsModel(TranslationSource translationSource, string title, T content,
                                    bool isPrimaryButtonEnabled = true, bool isSecondaryButtonEnabled = false,
                                    ContentDialogButton defaultButton = ContentDialogButton.Primary,
                                    string? primaryButtonText = null, string? secondaryButtonText = null,
                                    string? closeButtonText = null, bool fullSizeDesired = false,
                                    DialogType dialogType = DialogType.None, double? preferredWidth = null,
                                    double? maxWidth = null, double? maxHeight = null)
    {
        Title = title;
        Content = content;
        IsPrimaryButtonEnabled = isPrimaryButtonEnabled;
        IsSecondaryButtonEnabled = isSecondaryButtonEnabled;
        DefaultButton = defaultButton;
        PrimaryButtonText = primaryButtonText;
        SecondaryButtonText = secondaryButtonText;
        CloseButtonText = closeButtonText;
        FullSizeDesired = fullSizeDesired;
        DialogType = dialogType;
        PreferredWidth = preferredWidth;
        MaxWidth = maxWidth;
        MaxHeight = maxHeight;
    }
}
