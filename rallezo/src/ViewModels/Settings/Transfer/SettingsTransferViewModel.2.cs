/*
 * Lets the user export all settings to a package file and import a package back, driving every
 * step through shared dialog interactions. Export asks for a target file, then a loading dialog
 * runs the export service with every category switched on. Import runs in four stages. A file
 * picker chooses the package, and a loading dialog builds an import plan off the UI thread. A
 * preview dialog turns the user's choices into options, and a final loading dialog applies the
 * plan. Its local functions share captured variables that must be set in that order, and a
 * successful import is broadcast on the message bus.
 */
using System.Reactive;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using FluentAvalonia.UI.Controls;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.SettingsExchange;
using rallezo.Services.SettingsExchange.Models;
using rallezo.Services.Results;
using rallezo.ViewModels.Dialogs;
using rallezo.Views.Settings.Transfer;
using ReactiveUI;

namespace rallezo.ViewModels.Settings.Transfer;

public sealed class SettingsTransferViewModel : SettingsTabViewModelBase
{
    private readonly ISettingsExportService _settingsExportService;
    private readonly ISettingsImportService _settingsImportService;

    /// <summary>
    /// Passes the translation keys used for this tab's title and tooltip to the base class.
    /// </summary>
    public SettingsTransferViewModel(
        ISettingsExportService settingsExportService,
        ISettingsImportService settingsImportService,
        TranslationSource translationSource) : base(translationSource, "SettingsTransfer", "SettingsTransferToolTip")
    {
        _settingsExportService = settingsExportService;
        _settingsImportService = settingsImportService;
        _icon = "mdi-swap-horizontal";

        // CreateFromTask keeps each command from executing again while its previous run is still
        // in progress.
        ExportSettingsCommand = ReactiveCommand.CreateFromTask(ExportSettingsAsync);
        ImportSettingsCommand = ReactiveCommand.CreateFromTask(ImportSettingsAsync);
    }

    public ReactiveCommand<Unit, Unit> ExportSettingsCommand { get; }

    /// <summary>
    /// This tab holds no editable state of its own, so there is nothing to load here or persist in
    /// SaveData; all work happens through the two commands.
    /// </summary>
    public override Task InitialiseAsync()
    {
        return Task.CompletedTask;
    }

    public override Task SaveData()
    {
        return Task.CompletedTask;
    }

    private async Task ExportSettingsAsync()
    {
        var interaction = new SaveSettingsPackageRequest(
            _translationSource["ExportSettingsFilePickerTitle"],
            "RALLEZO-settings.oltksettings",
            _translationSource["SettingsPackageFileType"]);

        // A null file means the user dismissed the save dialog, so nothing is written.
        var targetFile = await Interactions.Interactions.ShowSaveSettingsPackageDialog.Handle(interaction);
        if (targetFile is null)
            return;

        // Run by the loading dialog rather than awaited here. Any exception, from opening the file
        // or from the export, becomes an error result carrying the exception message instead of
        // escaping the dialog.
        async Task<ServiceResult<string>> ExportAction()
        {
            try
            {
                // Every category is enabled, credentials included, so the package contains
                // everything the export service can write.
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

                // The stream is disposed when this block exits, after the export has finished and
                // before the success result is returned.
                await using var destination = await targetFile.OpenWriteAsync();
                await _settingsExportService.ExportAsync(destination, options);
                return ServiceResult<string>.Ok("SettingsExportComplete");
            }
            catch (System.Exception ex)
            {
                return ServiceResult<string>.Error("SettingsExportFailedWithMessage", ex.Message);
            }
        }

        var loadingViewModel = new LoadingDialogContentViewModel(_translationSource)
        {
            ActionAsync = ExportAction,
            Message = _translationSource["ExportingSettings"]
        };

        var loadingParams = new LoadingDialogParamsModel(
            _translationSource,
            loadingViewModel,
            _translationSource["ExportSettings"]);

        await Interactions.Interactions.ShowLoadingDialog.Handle(loadingParams);
    }

    public ReactiveCommand<Unit, Unit> ImportSettingsCommand { get; }

    private async Task ImportSettingsAsync()
    {
        var files = await Interactions.Interactions.ShowFilePicker.Handle(new()
        {
            Title = _translationSource["ImportSettingsFilePickerTitle"],
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(_translationSource["SettingsPackageFileType"])
                {
                    Patterns = new[] { "*.oltksettings" }
                }
            }
        });

        // A null or empty selection is treated as a cancelled picker.
        var selectedFile = files?.Count > 0 ? files[0] : null;

        if (selectedFile is null)
            return;

        // These locals are captured by the local functions and the lambda below. The dialogs fill
        // them in as they run, and this method reads them only after each Handle call returns.
        ServiceResult<SettingsImportPlan>? planResult = null;
        SettingsImportPlan? plan = null;
        SettingsImportOptions? options = null;
        ServiceResult<string>? importResult = null;

        async Task<ServiceResult<SettingsImportPlan>> BuildPlanAsync()
        {
            await using var source = await selectedFile.OpenReadAsync();
            return await _settingsImportService.BuildPlanAsync(source);
        }

        async Task<ServiceResult<string>> ImportAction()
        {
            // By the time this runs, plan and options have been assigned. The result is also
            // stored in importResult so the success check after the dialog can see it.
            importResult = await _settingsImportService.ImportAsync(plan!, options!);
            return importResult;
        }

        var planLoadingViewModel = new LoadingDialogContentViewModel(_translationSource)
        {
            ActionAsync = async () =>
            {
                try
                {
                    // Task.Run moves reading and validating the package off the UI thread.
                    // Failures to open or read the file are reported as a read failure, while
                    // validation errors are passed through from the plan result.
                    planResult = await Task.Run(BuildPlanAsync);
                    return planResult.IsFailure
                        ? ServiceResult<string>.Error(planResult.Errors)
                        : ServiceResult<string>.Ok("SettingsImportPackageValidated");
                }
                catch (System.Exception ex)
                {
                    return ServiceResult<string>.Error("SettingsImportPackageReadFailed", ex.Message);
                }
            },
            Message = _translationSource["ValidatingSettingsPackage"]
        };

        var planLoadingParams = new LoadingDialogParamsModel(
            _translationSource,
            planLoadingViewModel,
            _translationSource["PreparingSettingsImport"],
            null,
            null,
            null,
            true);

        await Interactions.Interactions.ShowLoadingDialog.Handle(planLoadingParams);

        // The import stops if the plan action never stored a result, reported failure or produced
        // no plan.
        if (planResult is null || planResult.IsFailure || planResult.Data is null)
            return;

        plan = planResult.Data;

        var preview = new SettingsImportPreviewViewModel(
            _translationSource,
            plan,
            selectedFile.Name);

        var previewView = new SettingsImportPreviewView
        {
            DataContext = preview
        };

        // The preview's CanImport value and the translated Import and Cancel captions configure
        // the confirmation dialog that hosts the preview view.
        var dialogParams = new ContentDialogParamsModel<SettingsImportPreviewView>(
            _translationSource,
            _translationSource["ImportSettings"],
            previewView,
            preview.CanImport,
            false,
            ContentDialogButton.Primary,
            _translationSource["Import"],
            null,
            _translationSource["Cancel"],
            true,
            DialogType.None,
            1000,
            1200,
            820);

        var dialogResult = await Interactions.Interactions.ShowSettingsImportPreviewDialog.Handle(dialogParams);

        // Any result other than the primary Import button, such as cancel or close, abandons the
        // import without changing settings.
        if (dialogResult != ContentDialogResult.Primary)
            return;

        options = preview.ToImportOptions();
        // Cleared so the check below reflects only the import about to run.
        importResult = null;

        var importLoadingViewModel = new LoadingDialogContentViewModel(_translationSource)
        {
            ActionAsync = ImportAction,
            Message = _translationSource["ImportingSettings"]
        };

        var importLoadingParams = new LoadingDialogParamsModel(
            _translationSource,
            importLoadingViewModel,
            _translationSource["ImportSettings"]);

        await Interactions.Interactions.ShowLoadingDialog.Handle(importLoadingParams);

        // A missing result or a failure skips the broadcast. Errors are left for the loading
        // dialog to display.
        if (importResult?.IsSuccess == true)
        {
            // Other subscribers listening on the "SettingsImportCompleted" contract are notified
            // that imported settings are now in place.
            MessageBus.Current.SendMessage(new SettingsImportCompletedPayload(), "SettingsImportCompleted");
        }
    }
}
