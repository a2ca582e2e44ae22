/*
 * Declares the application-wide ReactiveUI interactions through which view models ask views for
 * dialogs, file and folder pickers and a copy action. A caller awaits Handle with the input type
 * and receives the output type. A view must register a handler first, since ReactiveUI throws
 * UnhandledInteractionException when none answers. Because these instances are static and shared,
 * a handler registered on one answers requests from any view model.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using Avalonia.Platform.Storage;
using FluentAvalonia.UI.Controls;
using rallezo.Domain.Entities;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Printing.Models;
using rallezo.ViewModels.Dialogs;
using rallezo.ViewModels.Pagination;
using rallezo.ViewModels.Settings.File;
using rallezo.ViewModels.Settings.Instrumentation;
using rallezo.ViewModels.Settings.Printer;
using rallezo.Views.Dialogs;
using rallezo.Views.Settings.Transfer;
using ReactiveUI;

namespace rallezo.Interactions;

public static class Interactions
{
    /// <summary>
    /// Message dialogs with string content, which is the shape the Error, Success and Confirm
    /// factories produce.
    /// </summary>
    public static Interaction<ContentDialogParamsModel<string>, FAContentDialogResult?> ShowContentDialog = new();
    public static Interaction<LoadingDialogParamsModel, FAContentDialogResult?> ShowLoadingDialog = new();
    public static Interaction<ContentDialogParamsModel<AddOrEditPaperDialogViewModel>, PaperUseModel> ShowAddOrEditPaperDialog = new();
    public static Interaction<ContentDialogParamsModel<MissingWorkDetailsViewModel>, WorkModel> ShowMissingWorkDetailsDialog = new();
    public static Interaction<ContentDialogParamsModel<ChooseImagePageSizeViewModel>, ImagePageSize?> ShowChooseImagePageSizeDialog = new();
    /// <summary>
    /// Answers with the chosen page numbers as a sequence of integers.
    /// </summary>
    public static Interaction<ContentDialogParamsModel<ChoosePdfPagesViewModel>, IEnumerable<int>> ShowChoosePdfPagesDialog = new();
    public static Interaction<ContentDialogParamsModel<PdfPasswordDialogViewModel>, string> ShowPdfPasswordDialog = new();
    public static Interaction<ContentDialogParamsModel<ProtectedFileDialogViewModel>, FAContentDialogResult?> ShowProtectedFileDialog = new();
    public static Interaction<ContentDialogParamsModel<AddSeparatorDialogViewModel>, string?> ShowAddSeparatorDialog = new();
    public static Interaction<ContentDialogParamsModel<AboutDialogViewModel>, FAContentDialogResult?> ShowAboutDialog = new();
    /// <summary>
    /// Here and in the settings import preview, the content type is a view rather than a view
    /// model.
    /// </summary>
    public static Interaction<ContentDialogParamsModel<SendDiagnosticsDialogView>, FAContentDialogResult?> ShowSendDiagnosticsDialog = new();
    public static Interaction<FilePickerOpenOptions, IReadOnlyList<IStorageFile>?> ShowFilePicker = new();
    public static Interaction<FolderPickerOpenOptions, IReadOnlyList<IStorageFolder>?> ShowFolderPicker = new();
    /// <summary>
    /// Takes a string and yields Unit, so the caller learns only that the handler finished.
    /// </summary>
    public static Interaction<string, Unit> CopyCanvasObjectModel = new();
    /// <summary>
    /// Takes its own parameter record rather than a ContentDialogParamsModel.
    /// </summary>
    public static Interaction<CheckoutProgressDialogParamsModel, FAContentDialogResult?> ShowCheckoutProgressDialog = new();
    public static Interaction<ContentDialogParamsModel<AddPrintConfigurationDialogViewModel>, PrintType?> ShowAddPrintConfigurationDialog = new();
    /// <summary>
    /// Like the picker interactions, this has a nullable result, so a handler can return no file.
    /// </summary>
    public static Interaction<SaveSettingsPackageRequest, IStorageFile?> ShowSaveSettingsPackageDialog = new();
    public static Interaction<ContentDialogParamsModel<SettingsImportPreviewView>, FAContentDialogResult?> ShowSettingsImportPreviewDialog = new();
    public static Interaction<ContentDialogParamsModel<EditSectionNamingGroupDialogViewModel>, SectionNamingGroupData?> ShowEditSectionNamingGroupDialog = new();
    public static Interaction<ContentDialogParamsModel<AssignSectionNamingGroupsDialogViewModel>, IReadOnlyDictionary<Guid, Guid>?>  ShowAssignSectionNamingGroupsDialog = new();

}
