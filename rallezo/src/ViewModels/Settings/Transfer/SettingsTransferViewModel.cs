/*
 * Backs a settings tab with two commands: export writes every settings domain to a package file
 * the user picks, and import reads such a file back. Each command runs its file work inside a
 * loading dialog, handing over a delegate that returns a ServiceResult. Import is three steps that
 * must run in order: build and check a plan from the file, show a preview where the user picks
 * domains, then apply the chosen options. Each step ends the chain if the user cancels or the step
 * before it failed, and the rest of the app is told only when the apply step succeeds.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.Logging;
using rallezo.Interactions;
using rallezo.Services.Results;
using rallezo.Services.SettingsExchange;
using rallezo.Services.SettingsExchange.Models;
using rallezo.ViewModels.Dialogs;
using rallezo.Views.Settings.Transfer;
using ReactiveUI;

namespace rallezo.ViewModels.Settings.Transfer;

/// <summary>
/// Holds no settings state of its own. The tab only starts the export and import flows, and each
/// flow keeps its state in local variables.
/// </summary>
public sealed class SettingsTransferViewModel : SettingsTabViewModelBase
{
    private readonly ISettingsExportService _settingsExportService;
    private readonly ISettingsImportService _settingsImportService;
    
    public SettingsTransferViewModel(ISettingsExportService settingsExportService, ISettingsImportService settingsImportService, 
rallezo.Lang.TranslationSource translationSource)
        : base(translationSource, "SettingsTransfer", "SettingsTransferToolTip")
    {
        _settingsExportService = settingsExportService;
        _settingsImportService = settingsImportService;

        _icon = "mdi-swap-horizontal";

        // ReactiveCommand reports CanExecute as false while its task runs, so a second click
        // cannot start an overlapping export or import.
        ExportSettingsCommand = ReactiveUI.ReactiveCommand.CreateFromTask(ExportSettingsAsync);
        ImportSettingsCommand = ReactiveUI.ReactiveCommand.CreateFromTask(ImportSettingsAsync);
    }

    public ReactiveUI.ReactiveCommand<Unit, Unit> ExportSettingsCommand { get; }

    /// <summary>
    /// Nothing needs loading, because the tab shows no stored values.
    /// </summary>
    public override Task InitialiseAsync()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Nothing needs saving here, because import applies its changes through the import service.
    /// </summary>
    public override Task SaveData()
    {
        return Task.CompletedTask;
    }

    private async Task ExportSettingsAsync()
    {
        var saveRequest = new SaveSettingsPackageRequest(
            _translationSource["ExportSettingsFilePickerTitle"],
            "RALLEZO-settings.oltksettings",
            _translationSource["SettingsPackageFileType"]);

        // A null file means the save dialog was dismissed, so nothing is opened or written.
        var targetFile = await Interactions.Interactions.ShowSaveSettingsPackageDialog.Handle(saveRequest);
        if (targetFile == null)
        {
            return;
        }

        // Every exception is caught and turned into an error result that carries its message, so
        // the loading dialog always gets a ServiceResult back instead of a fault.
        Func<Task<ServiceResult<string>>> exportAction = async () =>
        {
            try
            {
                // Every flag is set, so the package always holds all domains, including
                // credentials and printer driver settings.
                var options = new SettingsExportOptions
                {
                    IncludeFileNaming = true,
                    IncludeInstrumentation = true,
                    IncludeIntegrations = true,
                    IncludePagination = true,
                    IncludeInstrumentsAndSections = true,
                    IncludePrinting = true,
                    IncludePageTemplates = true,
                    IncludeCredentials = true,
                    IncludePrinterDriverSettings = true
                };

                // The stream is disposed when the lambda returns, which is after the export
                // finishes and before the success result is handed back.
                await using var destination = await targetFile.OpenWriteAsync();
                await _settingsExportService.ExportAsync(destination, options);
                return ServiceResult<string>.Ok("SettingsExportComplete");
            }
            catch (Exception ex)
            {
                return ServiceResult<string>.Error(
                    "SettingsExportFailedWithMessage",
                    ex.Message);
            }
        };

        var exportingDialogContentVm = new LoadingDialogContentViewModel(_translationSource)
        {
            ActionAsync = exportAction,
            Message = _translationSource["ExportingSettings"]
        };

        _ = await Interactions.Interactions.ShowLoadingDialog.Handle(new LoadingDialogParamsModel(
            _translationSource,
            exportingDialogContentVm,
            _translationSource["ExportSettings"]));
    }

    public ReactiveUI.ReactiveCommand<Unit, Unit> ImportSettingsCommand { get; }

    private async Task ImportSettingsAsync()
    {
        var filePickerOptions = new FilePickerOpenOptions
        {
            Title = _translationSource["ImportSettingsFilePickerTitle"],
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(_translationSource["SettingsPackageFileType"])
                {
                    Patterns = ["*.oltksettings"]
                }
            ]
        };

        var selectedFiles = await Interactions.Interactions.ShowFilePicker.Handle(filePickerOptions);
        // A null list and an empty list both become null, so they end the flow the same way a
        // cancel does.
        var selectedFile = selectedFiles?.Count > 0 ? selectedFiles[0] : null;
        if (selectedFile == null)
        {
            return;
        }

        // The lambda captures this variable so the plan outlives the dialog. It stays null if the
        // action never ran, and also if the file could not be opened.
        ServiceResult<SettingsImportPlan>? planResult = null;
        Func<Task<ServiceResult<string>>> validateAction = async () =>
        {
            try
            {
                // Task.Run moves opening and parsing the file off the UI thread, so the loading
                // dialog stays responsive.
                planResult = await Task.Run(async () =>
                {
                    await using var source = await selectedFile.OpenReadAsync();
                    return await _settingsImportService.BuildPlanAsync(source);
                });
                // A failed plan passes its own errors through unchanged. A good plan reports only
                // a message key, and the plan itself stays in planResult.
                return planResult.IsFailure
                    ? ServiceResult<string>.Error(planResult.Errors)
                    : ServiceResult<string>.Ok("SettingsImportPackageValidated");
            }
            catch (Exception ex)
            {
                return ServiceResult<string>.Error("SettingsImportPackageReadFailed", ex.Message);
            }
        };

        var validatingDialogContentVm = new LoadingDialogContentViewModel(_translationSource)
        {
            ActionAsync = validateAction,
            Message = _translationSource["ValidatingSettingsPackage"]
        };

        _ = await Interactions.Interactions.ShowLoadingDialog.Handle(new LoadingDialogParamsModel(
            _translationSource,
            validatingDialogContentVm,
            _translationSource["PreparingSettingsImport"]));

        // Covers three cases: the action never ran or threw, the service reported failure, or it
        // reported success without data.
        if (planResult == null || planResult.IsFailure || planResult.Data == null)
        {
            return;
        }

        var plan = planResult.Data;

        var previewDialogVm = new SettingsImportPreviewViewModel(
            _translationSource,
            plan,
            selectedFile.Name);

        // One view model serves as the view's DataContext and also supplies the import options
        // that are read after the dialog closes.
        var previewDialogResult = await Interactions.Interactions.ShowSettingsImportPreviewDialog.Handle(
            new ContentDialogParamsModel<SettingsImportPreviewView>(
                _translationSource,
                _translationSource["ImportSettings"],
                new SettingsImportPreviewView { DataContext = previewDialogVm },
                previewDialogVm.CanImport,
                false,
                FAContentDialogButton.Primary,
                primaryButtonText: _translationSource["Import"],
                closeButtonText: _translationSource["Cancel"],
                preferredWidth: 1000,
                maxHeight: 820));

        // Going on needs both the primary button and at least one selected domain, so an empty
        // selection ends the flow like a cancel.
        if (previewDialogResult != FAContentDialogResult.Primary || !previewDialogVm.HasSelectedDomains)
        {
            return;
        }

        // The options are read after the dialog closes, so they reflect the user's final choices.
        var importOptions = previewDialogVm.ToImportOptions();
        ServiceResult<string>? importResult = null;

        Func<Task<ServiceResult<string>>> importAction = async () =>
        {
            // The result is captured so it can be checked once the loading dialog has closed.
            importResult = await _settingsImportService.ImportAsync(plan, importOptions);
            return importResult;
        };

        var importingDialogContentVm = new LoadingDialogContentViewModel(_translationSource)
        {
            ActionAsync = importAction,
            Message = _translationSource["ImportingSettings"]
        };

        _ = await Interactions.Interactions.ShowLoadingDialog.Handle(new LoadingDialogParamsModel(
            _translationSource,
            importingDialogContentVm,
            _translationSource["ImportSettings"]));

        // importResult stays null if the action never ran, and the null-safe comparison then
        // treats that case as not successful.
        if (importResult?.IsSuccess == true)
        {
            UiMessages.Send(new SettingsImportCompletedPayload(), "SettingsImportCompleted");
        }
    }
}
