/*
 * Carries the settings a content dialog is shown with: title, content of any type, which buttons
 * are enabled and how they are labelled, which one is the default, the dialog type and size
 * limits. By default a single enabled primary button is the default. The static factories build
 * string-content variants for errors, successes and yes/no confirmations, with translated default
 * captions.
 */
using FluentAvalonia.UI.Controls;
using rallezo.Lang;
using rallezo.ViewModels.Settings.Printer;

namespace rallezo.Interactions;

public class ContentDialogParamsModel<T>(
    TranslationSource translationSource,
    string title,
    T content,
    bool isPrimaryButtonEnabled = true,
    bool isSecondaryButtonEnabled = false,
    FAContentDialogButton defaultButton = FAContentDialogButton.Primary,
    string? primaryButtonText = null,
    string? secondaryButtonText = null,
    string? closeButtonText = null,
    bool fullSizeDesired = false,
    DialogType dialogType = DialogType.None,
    double? preferredWidth = null,
    double? maxWidth = null,
    double? maxHeight = null)
{
    /// <summary>
    /// These are public mutable fields, so a caller may adjust a model after constructing it and
    /// before passing it to an interaction.
    /// </summary>
    public bool IsPrimaryButtonEnabled = isPrimaryButtonEnabled;
    public bool IsSecondaryButtonEnabled = isSecondaryButtonEnabled;
    public FAContentDialogButton DefaultButton = defaultButton;
    public string? PrimaryButtonText = primaryButtonText;
    public string? SecondaryButtonText = secondaryButtonText;
    public string? CloseButtonText = closeButtonText;
    public bool FullSizeDesired = fullSizeDesired;
    public string? Title = title;
    public T Content = content;
    public DialogType DialogType = dialogType;
    public double? PreferredWidth = preferredWidth;
    public double? MaxWidth = maxWidth;
    public double? MaxHeight = maxHeight;

    // Convenience factory methods for string content (no ViewModel)
    public static ContentDialogParamsModel<string> Error(TranslationSource translationSource, string errorMessage, string? title = null) => new ContentDialogParamsModel<string>(
        translationSource,
        title ?? translationSource["Error"],
        errorMessage,
        isPrimaryButtonEnabled: false,
        isSecondaryButtonEnabled: false,
        defaultButton: FAContentDialogButton.Close,
        primaryButtonText: null,
        secondaryButtonText: null,
        closeButtonText: translationSource["Close"],
        dialogType: DialogType.Error
    );

    /// <summary>
    /// Like Error, this shows only the close button, captioned with the translated "OK" and set as
    /// the default, and the title defaults to the translated "Success". Because these are static
    /// members of a generic class, the call must name a type argument, for example
    /// ContentDialogParamsModel&lt;string&gt;.Success(...), yet they always return string content.
    /// </summary>
    public static ContentDialogParamsModel<string> Success(TranslationSource translationSource, string message, string? title = null) => new ContentDialogParamsModel<string>(
        translationSource,
        title ?? translationSource["Success"],
        message,
        isPrimaryButtonEnabled: false,
        isSecondaryButtonEnabled: false,
        defaultButton: FAContentDialogButton.Close,
        primaryButtonText: null,
        secondaryButtonText: null,
        closeButtonText: translationSource["OK"],
        dialogType: DialogType.Success
    );

    /// <summary>
    /// The primary button is enabled and is the default. Omitted captions become the translated
    /// "Yes" and "No", and an omitted title becomes the translated "AreYouSure" text.
    /// </summary>
    public static ContentDialogParamsModel<string> Confirm(TranslationSource translationSource, string message, string? title = null, string? primaryButtonText = null, string? closeButtonText = null) => new ContentDialogParamsModel<string>(
        translationSource,
        title ?? translationSource["AreYouSure"],
        message,
        isPrimaryButtonEnabled: true,
        isSecondaryButtonEnabled: false,
        defaultButton: FAContentDialogButton.Primary,
        primaryButtonText: primaryButtonText ?? translationSource["Yes"],
        secondaryButtonText: null,
        closeButtonText: closeButtonText ?? translationSource["No"],
        dialogType: DialogType.None
    );
}
