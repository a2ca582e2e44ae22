/*
 * Declares app-wide ReactiveUI interactions through which view models ask the UI layer to show
 * dialogs, pick or save files, copy text and refresh the quick instrumentation buttons. In each
 * static Interaction, the first type argument is the request and the second is the reply. A caller
 * passes the request to Handle and awaits the observable, while a handler added with
 * RegisterHandler does the UI work and sets the output. If no handler sets an output, Handle fails
 * with UnhandledInteractionException. Because the fields are static, registered handlers are
 * shared by every caller in the process.
 */
using Avalonia.Platform.Storage;
using FluentAvalonia.UI.Controls;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Printing.Models;
using rallezo.ViewModels.Pagination;
using rallezo.ViewModels.Settings.Instrumentation;
using rallezo.ViewModels.Settings.Printer;
using rallezo.Views.Dialogs;
using rallezo.Views.Settings.Transfer;
using ReactiveUI;
using System.Collections.Generic;
using System.Reactive;
using rallezo.Domain.Entities;
using rallezo.Services.QuickInstrumentations.Models;

namespace rallezo.Interactions;

public static class Interactions
{
    // Dialogs //

    public static Interaction<ContentDialogParamsModel<string>, ContentDialogResult?> ShowContentDialog = new Interaction<ContentDialogParamsModel<string>, ContentDialogResult?>();
    /// <summary>
    /// The reply is the dialog's ContentDialogResult or null. The request carries the loading
    /// content view model and the title for each state.
    /// </summary>
    public static Interaction<LoadingDialogParamsModel, ContentDialogResult?> ShowLoadingDialog = new Interaction<LoadingDialogParamsModel, ContentDialogResult?>();
    public static Interaction<ContentDialogParamsModel<AddOrEditPaperDialogViewModel>, PaperUseModel> ShowAddOrEditPaperDialog = new Interaction<ContentDialogParamsModel<AddOrEditPaperDialogViewModel>, PaperUseModel>();
    public static Interaction<ContentDialogParamsModel<MissingWorkDetailsViewModel>, WorkModel> ShowMissingWorkDetailsDialog = new Interaction<ContentDialogParamsModel<MissingWorkDetailsViewModel>, WorkModel>();
    public static Interaction<ContentDialogParamsModel<ChooseImagePageSizeViewModel>, ImagePageSize?> ShowChooseImagePageSizeDialog = new Interaction<ContentDialogParamsModel<ChooseImagePageSizeViewModel>, ImagePageSize?>();
    /// <summary>
    /// The reply is the chosen page numbers as a sequence of ints.
    /// </summary>
    public static Interaction<ContentDialogParamsModel<ChoosePdfPagesViewModel>, IEnumerable<int>> ShowChoosePdfPagesDialog = new Interaction<ContentDialogParamsModel<ChoosePdfPagesViewModel>, IEnumerable<int>>();
    public static Interaction<ContentDialogParamsModel<AddSeparatorDialogViewModel>, string> ShowAddSeparatorDialog = new Interaction<ContentDialogParamsModel<AddSeparatorDialogViewModel>, string>();

    // Custom interactions for communication between ViewModels and main view (e.g. quick instrumentation panel//

    public static Interaction<IEnumerable<QuickInstrumentationModel>, Unit> UpdateQuickInstrumentationButtons = new Interaction<IEnumerable<QuickInstrumentationModel>, Unit>();

    /// <summary>
    /// Unlike most dialog requests here, the content type is a view rather than a view model.
    /// </summary>
    public static Interaction<ContentDialogParamsModel<SendDiagnosticsDialogView>, ContentDialogResult?> ShowSendDiagnosticsDialog = new Interaction<ContentDialogParamsModel<SendDiagnosticsDialogView>, ContentDialogResult?>();

    public static Interaction<FilePickerOpenOptions, IReadOnlyList<IStorageFile>> ShowFilePicker = new Interaction<FilePickerOpenOptions, IReadOnlyList<IStorageFile>>();

    #region Clipboard

    /// <summary>
    /// The request is a string and the reply is Unit, so callers only learn that the handler has
    /// finished.
    /// </summary>
    public static Interaction<string, Unit> CopyCanvasObjectModel = new Interaction<string, Unit>();

    #endregion


    /// <summary>
    /// The request is the CheckoutProgressDialogParamsModel record, which hands the dialog its
    /// cancellation source and the task it follows.
    /// </summary>
    public static Interaction<CheckoutProgressDialogParamsModel, ContentDialogResult?> ShowCheckoutProgressDialog = new Interaction<CheckoutProgressDialogParamsModel, ContentDialogResult?>();

    #region Print configurations

    public static Interaction<ContentDialogParamsModel<AddPrintConfigurationDialogViewModel>, PrintType?> ShowAddPrintConfigurationDialog = new Interaction<ContentDialogParamsModel<AddPrintConfigurationDialogViewModel>, PrintType?>();

    #endregion

    #region Settings Transfer

    /// <summary>
    /// The reply is the IStorageFile chosen for the settings package.
    /// </summary>
    public static Interaction<SaveSettingsPackageRequest, IStorageFile> ShowSaveSettingsPackageDialog = new Interaction<SaveSettingsPackageRequest, IStorageFile>();

    public static Interaction<ContentDialogParamsModel<SettingsImportPreviewView>, ContentDialogResult?> ShowSettingsImportPreviewDialog = new Interaction<ContentDialogParamsModel<SettingsImportPreviewView>, ContentDialogResult?>();

    #endregion
}
