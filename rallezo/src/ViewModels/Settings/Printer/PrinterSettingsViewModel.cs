/*
 * Backs the printer settings tab. It loads the installed printers, papers and saved print setups
 * from the print service, shows them as one expandable group per paper, and writes everything back
 * through the settings and print services on save. Each setup is a PrintTypeViewModel keyed by
 * paper Id and print type, while the paper's own flags decide which setups are shown. Enabling or
 * disabling a type therefore edits the paper, and the groups are rebuilt from InUsePapers and
 * PrintConfigurations after every change. InitialiseAsync has to run first, because it fills both
 * lists and the single-printer choice that new setups inherit.
 */
using rallezo.Domain.Entities;
using rallezo.Services;
using rallezo.Services.Exceptions;
using rallezo.Services.Pdf;
using rallezo.Services.Printing;
using rallezo.Services.Printing.Models;
using rallezo.Services.Printing.PrintControllers;
using rallezo.Services.Settings;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using DynamicData;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;


using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Progress.Models;


namespace rallezo.ViewModels.Settings.Printer;

[Serializable]
public partial class PrinterSettingsViewModel : SettingsTabViewModelBase
{
    private readonly ISettingsService _settingsService;
    private readonly IPrintService _printService;
    private readonly ITestPdfService _testPdfService;
    private readonly IPrintController _printController;
    private readonly IPdfInitialisationService _pdfInitialisationService;

    /// <summary>
    /// Printer used in single printer mode; it is also the printer copied into every newly created
    /// setup.
    /// </summary>
    private string _singlePrinterModeSelectedPrinter = string.Empty;
    private bool _singleFirstPageAccordion = false;
    private bool _preferMetadata = false;
    private bool _saveToMetadataOnPrint = false;
    private bool _printFilesInReverseOrder = false;
    private bool _printCopiesInReverseOrder = false;

    /// <summary>
    /// Assigned empty collections in the constructor, so these are never null afterwards.
    /// </summary>
    private ObservableCollection<PaperUseModel> _inUsePapers = default!;
    private ObservableCollection<PrintTypeViewModel> _printConfigurations = default!;
    /// <summary>
    /// Derived view of InUsePapers and PrintConfigurations; it is rebuilt, never edited item by
    /// item.
    /// </summary>
    private ObservableCollection<PaperPrintConfigurationGroupViewModel> _paperConfigurationGroups = default!;
    private ObservableCollection<string> _printers = default!;

    public PrinterSettingsViewModel(
        ISettingsService settingsService, 
        IPrintService printService,
        TranslationSource translationSource,
        ITestPdfService testPdfService,
        IPrintController printController,
        IPdfInitialisationService pdfInitialisationService) : base(translationSource, "PrinterSettings", "PrinterSettingsToolTip")
    {
        _icon = "mdi-printer";
        _settingsService = settingsService;
        _printService = printService;
        _testPdfService = testPdfService;
        _printController = printController;
        _pdfInitialisationService = pdfInitialisationService;
        _printers = [];
        _inUsePapers = [];
        _printConfigurations = [];
        _paperConfigurationGroups = [];

        OpenPrintSettingsCommand = ReactiveCommand.CreateFromTask<PrintTypeViewModel>(OpenPrintSettings);
        PrintTestPrintCommand = ReactiveCommand.CreateFromTask<PrintTypeViewModel>(PrintTestPrintAsync);
        AddOrEditCustomPaperCommand = ReactiveCommand.CreateFromTask<PaperUseModel?>(AddOrEditCustomPaper);
        RemoveCustomPaperCommand = ReactiveCommand.Create<PaperUseModel?>(RemoveCustomPaper);
        AddConfigurationForPaperCommand = ReactiveCommand.CreateFromTask<PaperPrintConfigurationGroupViewModel>(AddConfigurationForPaperAsync);
        RemovePrintConfigurationCommand = ReactiveCommand.Create<PrintTypeViewModel?>(RemovePrintConfiguration);

        // Re-evaluated whenever the group count changes. A rebuild clears the list before
        // refilling it, so it can briefly emit false before true again.
        HasPapers = this
            .WhenAnyValue(vm => vm.PaperConfigurationGroups.Count)
            .Select(count => count > 0);
    }

    public string SinglePrinterModeSelectedPrinter
    {
        get => _singlePrinterModeSelectedPrinter;
        set => this.RaiseAndSetIfChanged(ref _singlePrinterModeSelectedPrinter, value);
    }

    public bool SingleFirstPageAccordion
    {
        get => _singleFirstPageAccordion;
        set => this.RaiseAndSetIfChanged(ref _singleFirstPageAccordion, value);
    }

    public bool PreferMetadata
    {
        get => _preferMetadata;
        set => this.RaiseAndSetIfChanged(ref _preferMetadata, value);
    }

    public bool SaveToMetadataOnPrint
    {
        get => _saveToMetadataOnPrint;
        set => this.RaiseAndSetIfChanged(ref _saveToMetadataOnPrint, value);
    }

    public bool PrintFilesInReverseOrder
    {
        get => _printFilesInReverseOrder;
        set => this.RaiseAndSetIfChanged(ref _printFilesInReverseOrder, value);
    }

    public bool PrintCopiesInReverseOrder
    {
        get => _printCopiesInReverseOrder;
        set => this.RaiseAndSetIfChanged(ref _printCopiesInReverseOrder, value);
    }

    public ObservableCollection<PaperUseModel> InUsePapers => _inUsePapers;
    public IObservable<bool> HasPapers { get; }
    public ObservableCollection<PrintTypeViewModel> PrintConfigurations => _printConfigurations;
    public ObservableCollection<PaperPrintConfigurationGroupViewModel> PaperConfigurationGroups => _paperConfigurationGroups;
    public ObservableCollection<string> Printers => _printers;

    public override async Task InitialiseAsync()
    {
        // Printers is filled first because the saved single-mode printer below is checked against
        // it.
        IEnumerable<string> printers = await _printService.GetInstalledPrinters();
        Printers.Clear();
        Printers.AddRange(printers);

        IEnumerable<PaperUseModel> availablePapers = await _printService.LoadPaperUsesAsync();
        InUsePapers.Clear();
        InUsePapers.AddRange(availablePapers);

        IEnumerable<PrintTypeViewModel> printConfigurations = (await _printService.LoadPrintConfigurationsAsync())
            .Select(ptm => new PrintTypeViewModel(_printService, _translationSource, ptm) { Printers = Printers });
        // The old view models are disposed before the list is cleared, so a repeated
        // initialisation does not leave them alive.
        DisposeConfigurations(PrintConfigurations);
        PrintConfigurations.Clear();
        PrintConfigurations.AddRange(printConfigurations);

        string lastSelectedPrinter = await _settingsService.ReadSettingAsync<string>("PrintSettings.SinglePrinterModePrinterName");
        // A saved printer that is no longer installed (or was never saved) falls back to the
        // system default printer.
        if (Printers.Contains(lastSelectedPrinter))
        {
            SinglePrinterModeSelectedPrinter = lastSelectedPrinter;
        }
        else
        {
            SinglePrinterModeSelectedPrinter = await _printService.GetDefaultPrinter();
        }
        SingleFirstPageAccordion = await _settingsService.ReadSettingAsync<bool>("PrintSettings.SingleFirstPageAccordion");
        PreferMetadata = await _settingsService.ReadSettingAsync<bool>("PrintSettings.PreferMetadata");
        SaveToMetadataOnPrint = await _settingsService.ReadSettingAsync<bool>("PrintSettings.SaveToMetadataOnPrint");
        PrintFilesInReverseOrder = await _settingsService.ReadSettingAsync<bool>("PrintSettings.PrintFilesInReverseOrder");
        PrintCopiesInReverseOrder = await _settingsService.ReadSettingAsync<bool>("PrintSettings.PrintCopiesInReverseOrder");
        // Runs only after SinglePrinterModeSelectedPrinter is set, because setups created here
        // take that printer as their default.
        EnsureEnabledConfigurationsExist();
        RebuildPaperConfigurationGroups();
    }

    public override async Task SaveData()
    {
        await _settingsService.UpdateSettingAsync("PrintSettings.SinglePrinterModePrinterName", SinglePrinterModeSelectedPrinter);
        await _settingsService.UpdateSettingAsync("PrintSettings.SingleFirstPageAccordion", SingleFirstPageAccordion);
        await _settingsService.UpdateSettingAsync("PrintSettings.PreferMetadata", PreferMetadata);
        await _settingsService.UpdateSettingAsync("PrintSettings.SaveToMetadataOnPrint", SaveToMetadataOnPrint);
        await _settingsService.UpdateSettingAsync("PrintSettings.PrintFilesInReverseOrder", PrintFilesInReverseOrder);
        await _settingsService.UpdateSettingAsync("PrintSettings.PrintCopiesInReverseOrder", PrintCopiesInReverseOrder);
        await _printService.SavePaperUsesAsync(InUsePapers);

        // Only persist a configuration if its paper still exists in the source list. This defends against
        // any in-memory state with a configuration that outlived its paper (deletions normally already
        // cascade locally, so the source list is the authoritative reference).
        HashSet<Guid> existingPaperIds = InUsePapers.Select(p => p.Id).ToHashSet();
        // Setups whose print type was switched off on the paper are still saved here, so their
        // settings survive until the type is enabled again.
        IEnumerable<rallezo.Models.PrintTypeModel> configurationsToSave = PrintConfigurations
            .Where(c => existingPaperIds.Contains(c.PaperModel.Id))
            .Select(c => c.ToModel());
        await _printService.SavePrintConfigurationsAsync(configurationsToSave);
    }

    private void RebuildPaperConfigurationGroups()
    {
        // Captured before the list is cleared, so each paper keeps its expanded state. Paper Ids
        // must be unique here, as ToDictionary throws on a duplicate key.
        Dictionary<Guid, bool> expandedByPaperId = PaperConfigurationGroups.ToDictionary(
            g => g.Paper.Id, g => g.IsExpanded);

        // Stock papers come before custom ones, then by name; for example stock "A4", custom "A3",
        // stock "Letter" become A4, Letter, A3.
        IEnumerable<PaperPrintConfigurationGroupViewModel> groups = InUsePapers
            .OrderBy(GetPaperSortKey)
            .ThenBy(p => p.Name)
            .Select(paper =>
            {
                var configurations = PrintConfigurations
                    .Where(c => c.PaperModel.Id == paper.Id && IsConfigurationEnabled(paper, c.PrintType))
                    .OrderBy(c => GetPrintTypeSortOrder(c.PrintType))
                    .ToList();

                var group = new PaperPrintConfigurationGroupViewModel(paper, configurations, _translationSource);
                if (expandedByPaperId.TryGetValue(paper.Id, out bool wasExpanded))
                {
                    group.IsExpanded = wasExpanded;
                }

                return group;
            });

        // The query above is deferred and only runs inside AddRange, after the old groups are
        // disposed and cleared.
        DisposeGroups();
        PaperConfigurationGroups.Clear();
        PaperConfigurationGroups.AddRange(groups);
    }

    /// <summary>
    /// Creates a setup for every enabled type that lacks one; existing setups are left untouched,
    /// so calling this again is harmless.
    /// </summary>
    private void EnsureEnabledConfigurationsExist()
    {
        foreach (PaperUseModel paper in InUsePapers)
        {
            foreach (PrintType printType in GetEnabledPrintTypes(paper))
            {
                EnsureConfigurationExists(paper, printType);
            }
        }
    }

    /// <summary>
    /// Yields in the same fixed order used for sorting: single, double long, double short, booklet,
    /// two-up.
    /// </summary>
    private IEnumerable<PrintType> GetEnabledPrintTypes(PaperUseModel paper)
    {
        if (paper.Single)
        {
            yield return PrintType.SingleSided;
        }

        if (paper.DoubleLong)
        {
            yield return PrintType.DoubleSidedLongEdge;
        }

        if (paper.DoubleShort)
        {
            yield return PrintType.DoubleSidedShortEdge;
        }

        if (paper.Booklet)
        {
            yield return PrintType.Booklet;
        }

        if (paper.TwoUp)
        {
            yield return PrintType.TwoUp;
        }
    }

    /// <summary>
    /// The print types the paper can still be given, in the same order as GetEnabledPrintTypes.
    /// </summary>
    private IEnumerable<PrintType> GetAvailablePrintTypesForPaper(PaperUseModel paper) =>
        new[] { PrintType.SingleSided, PrintType.DoubleSidedLongEdge, PrintType.DoubleSidedShortEdge, PrintType.Booklet, PrintType.TwoUp }
            .Where(printType => !IsConfigurationEnabled(paper, printType));

    private bool IsConfigurationEnabled(PaperUseModel paper, PrintType printType)
    {
        // Unknown print types count as disabled, so they never appear in a group.
        return printType switch
        {
            PrintType.SingleSided => paper.Single,
            PrintType.DoubleSidedLongEdge => paper.DoubleLong,
            PrintType.DoubleSidedShortEdge => paper.DoubleShort,
            PrintType.Booklet => paper.Booklet,
            PrintType.TwoUp => paper.TwoUp,
            _ => false,
        };
    }

    private void SetConfigurationEnabled(PaperUseModel paper, PrintType printType, bool enabled)
    {
        // Unknown print types are ignored and the paper is left unchanged.
        switch (printType)
        {
            case PrintType.SingleSided:
                paper.Single = enabled;
                break;
            case PrintType.DoubleSidedLongEdge:
                paper.DoubleLong = enabled;
                break;
            case PrintType.DoubleSidedShortEdge:
                paper.DoubleShort = enabled;
                break;
            case PrintType.Booklet:
                paper.Booklet = enabled;
                break;
            case PrintType.TwoUp:
                paper.TwoUp = enabled;
                break;
        }
    }

    /// <summary>
    /// Keeps at most one setup per paper Id and print type pair, and returns the existing one when
    /// present.
    /// </summary>
    private PrintTypeViewModel EnsureConfigurationExists(PaperUseModel paper, PrintType printType)
    {
        PrintTypeViewModel? existing = PrintConfigurations.FirstOrDefault(c =>
            c.PaperModel.Id == paper.Id && c.PrintType == printType);

        if (existing is not null)
        {
            return existing;
        }

        string defaultPrinter = SinglePrinterModeSelectedPrinter;
        // New setups start on the current single-mode printer with no scaling and no alignment.
        var created = new PrintTypeViewModel(_printService, _translationSource, paper, defaultPrinter)
        {
            Id = Guid.NewGuid(),
            PrintType = printType,
            ScaleMode = PrintScaleMode.ActualSize,
            Alignment = PrintAlignment.TopLeft,
            Printers = Printers,
        };

        PrintConfigurations.Add(created);
        return created;
    }

    private static int GetPaperSortKey(PaperUseModel paper)
    {
        return paper.IsCustom ? 1 : 0;
    }

    private static int GetPrintTypeSortOrder(PrintType printType)
    {
        // Unknown types get 999 so they sort after all known ones.
        return printType switch
        {
            PrintType.SingleSided => 0,
            PrintType.DoubleSidedLongEdge => 1,
            PrintType.DoubleSidedShortEdge => 2,
            PrintType.Booklet => 3,
            PrintType.TwoUp => 4,
            _ => 999,
        };
    }

    public ReactiveCommand<PrintTypeViewModel, Unit> OpenPrintSettingsCommand { get; }
    /// <summary>
    /// Only ServiceException is turned into a notification; any other exception surfaces through
    /// the command's ThrownExceptions.
    /// </summary>
    private async Task OpenPrintSettings(PrintTypeViewModel viewModel)
    {
        try
        {
            var printTypeModel = viewModel.ToModel();
            await _printService.OpenPrintSettingsAsync(printTypeModel);
            // The printer, DevMode and preset are copied back from the model the service was
            // given, so choices made in the printer dialog reach the view model.
            viewModel.DevMode = printTypeModel.DevMode;
            viewModel.SelectedPrinter = printTypeModel.SelectedPrinter;
            viewModel.MacPrintPreset = printTypeModel.MacPrintPreset;
            RebuildPaperConfigurationGroups();
        }
        catch (ServiceException ex)
        {
            await Notifier.NotifyGenericErrors(_translationSource, ex);
        }
    }

    public ReactiveCommand<PaperUseModel?, Unit> AddOrEditCustomPaperCommand { get; }
    /// <summary>
    /// A null paper means add; otherwise the dialog is pre-filled with the paper to edit.
    /// </summary>
    public async Task AddOrEditCustomPaper(PaperUseModel? paper = null)
    {
        var viewModel = new AddOrEditPaperDialogViewModel();
        bool editing = paper is not null;
        if (editing)
        {
            viewModel.Edit(paper!);
        }

        var dialog = new ContentDialogParamsModel<AddOrEditPaperDialogViewModel>(
            _translationSource,
            editing ? _translationSource["EditPaper"] : _translationSource["AddPaper"],
            viewModel,
            isPrimaryButtonEnabled: true,
            isSecondaryButtonEnabled: true,
            primaryButtonText: _translationSource["Save"],
            secondaryButtonText: _translationSource["Cancel"]);

        PaperUseModel? result = await Interactions.Interactions.ShowAddOrEditPaperDialog.Handle(dialog);
        // A null dialog result means the user cancelled, and nothing changes.
        if (result is null)
        {
            return;
        }

        if (editing)
        {
            // Swaps the old instance for the returned one in place, keeping the paper's position
            // in the list.
            InUsePapers.Replace(paper!, result);

            // Setups are matched by result.Id, so this relies on the dialog returning the edited
            // paper with its original Id.
            foreach (PrintTypeViewModel configuration in PrintConfigurations.Where(c => c.PaperModel.Id == result.Id))
            {
                configuration.PaperModel = result;
            }
        }
        else
        {
            InUsePapers.Add(result);
        }

        // Types newly enabled on the paper get setups here before the groups are rebuilt.
        EnsureEnabledConfigurationsExist();
        RebuildPaperConfigurationGroups();
    }

    public ReactiveCommand<PaperUseModel?, Unit> RemoveCustomPaperCommand { get; }
    private void RemoveCustomPaper(PaperUseModel? paper)
    {
        InUsePapers.Remove(paper!);

        // Copied to a list first, because removing from PrintConfigurations while enumerating it
        // would throw.
        var configurations = PrintConfigurations.Where(c => c.PaperModel.Id == paper!.Id).ToList();
        foreach (PrintTypeViewModel configuration in configurations)
        {
            PrintConfigurations.Remove(configuration);
        }

        // Disposed only after removal, so no view model still in the list is disposed.
        DisposeConfigurations(configurations);
        RebuildPaperConfigurationGroups();
    }

    public ReactiveCommand<PaperPrintConfigurationGroupViewModel, Unit> AddConfigurationForPaperCommand { get; }
    private async Task AddConfigurationForPaperAsync(PaperPrintConfigurationGroupViewModel group)
    {
        List<PrintType> availablePrintTypes = GetAvailablePrintTypesForPaper(group.Paper).ToList();
        // With nothing to offer, no dialog is shown.
        if (availablePrintTypes.Count == 0)
        {
            return;
        }

        var viewModel = new AddPrintConfigurationDialogViewModel(
            group.PaperName,
            availablePrintTypes,
            _translationSource);

        var dialog = new ContentDialogParamsModel<AddPrintConfigurationDialogViewModel>(
            _translationSource,
            _translationSource["AddPrintConfiguration"],
            viewModel,
            isPrimaryButtonEnabled: true,
            isSecondaryButtonEnabled: true,
            primaryButtonText: _translationSource["Add"],
            secondaryButtonText: _translationSource["Cancel"]);

        PrintType? selectedPrintType = await Interactions.Interactions.ShowAddPrintConfigurationDialog.Handle(dialog);
        if (!selectedPrintType.HasValue)
        {
            return;
        }

        // Sets the type's flag on the paper; EnsureConfigurationExists then reuses a previously
        // disabled setup, restoring its earlier settings.
        SetConfigurationEnabled(group.Paper, selectedPrintType.Value, true);
        PrintTypeViewModel configuration = EnsureConfigurationExists(group.Paper, selectedPrintType.Value);
        // A reused setup may have no printer, so it falls back to the single-mode printer.
        if (string.IsNullOrWhiteSpace(configuration.SelectedPrinter))
        {
            configuration.SelectedPrinter = SinglePrinterModeSelectedPrinter;
        }

        // Setting this before the rebuild works, because the rebuild copies IsExpanded from the
        // old groups by paper Id.
        group.IsExpanded = true;
        RebuildPaperConfigurationGroups();
    }

    public ReactiveCommand<PrintTypeViewModel?, Unit> RemovePrintConfigurationCommand { get; }
    private void RemovePrintConfiguration(PrintTypeViewModel? configuration)
    {
        // Looks up the paper in InUsePapers by Id rather than trusting the setup's PaperModel
        // reference; if the paper is gone there is nothing to switch off.
        PaperUseModel? paper = InUsePapers.FirstOrDefault(p => p.Id == configuration!.PaperModel.Id);
        if (paper is null)
        {
            return;
        }

        // Only clears the paper's flag; the setup stays in PrintConfigurations and is still saved,
        // so adding the type again brings back its settings.
        SetConfigurationEnabled(paper, configuration!.PrintType, false);
        RebuildPaperConfigurationGroups();
    }

    public ReactiveCommand<PrintTypeViewModel, Unit> PrintTestPrintCommand { get; }
    private async Task PrintTestPrintAsync(PrintTypeViewModel printTypeViewModel)
    {
        string? tempPath = null;
        Exception? failure = null;
        try
        {
            var printTypeModel = printTypeViewModel.ToModel();
            // Building the PDF, preparing its pages and printing all run on the thread pool, away
            // from the UI thread.
            tempPath = await Task.Run(() => _testPdfService.CreateTestPrintPdfAsync(printTypeModel));

            // A one-copy, selected file that uses the setup's paper and print type, so the
            // controller prints it the same way as a real job.
            var fileModel = new PDFFileModel(tempPath)
            {
                PrintedPageSize = printTypeViewModel.PaperModel,
                NumCopies = 1,
                SelectedPrintType = printTypeViewModel.PrintType,
                IsSelected = true,
            };

            await Task.Run(() => _pdfInitialisationService.InitialisePages(fileModel));
            await Task.Run(() =>
                _printController.Print(
                    [fileModel],
                    new Progress<PrintingProgressReportModel>(),
                    printTypeModel));
        }
        catch (Exception ex)
        {
            // Every failure is kept rather than rethrown, so the temporary file is removed before
            // any notification is shown.
            failure = ex;
        }
        finally
        {
            // File.Exists returns false for null, so nothing is deleted when the PDF was never
            // created.
            if (System.IO.File.Exists(tempPath))
            {
                System.IO.File.Delete(tempPath);
            }
        }

        if (failure is PrintJobEndedWithProblemServiceException endedWithProblem)
        {
            // The job's underlying run error, if any, is reported first, followed by the
            // ended-with-problem notice.
            await NotifyErrorAsync(endedWithProblem.RunError);
            await Notifier.NotifyPrintJobsEndedWithProblem(_translationSource, endedWithProblem);
            return;
        }

        // A null failure means success, and NotifyErrorAsync then does nothing.
        await NotifyErrorAsync(failure);
    }

    private async Task NotifyErrorAsync(Exception? error)
    {
        // Checks run in order and the first match wins, so the more specific exception type must
        // stay first; null is ignored.
        if (error is PrintPageNotMadeServiceException pageNotMade)
        {
            await Notifier.NotifyPrintPageNotMade(_translationSource, pageNotMade);
        }
        else if (error is ServiceException serviceException)
        {
            await Notifier.NotifyGenericErrors(_translationSource, serviceException);
        }
        else if (error is not null)
        {
            await Notifier.NotifyGenericErrors(_translationSource, error);
        }
    }

    private static void DisposeConfigurations(IEnumerable<PrintTypeViewModel> configurations)
    {
        foreach (PrintTypeViewModel configuration in configurations)
        {
            configuration.Dispose();
        }
    }

    /// <summary>
    /// Disposes but does not clear the groups; callers clear the list afterwards.
    /// </summary>
    private void DisposeGroups()
    {
        foreach (PaperPrintConfigurationGroupViewModel group in PaperConfigurationGroups)
        {
            group.Dispose();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Groups are disposed before the setups they list.
            DisposeGroups();
            DisposeConfigurations(PrintConfigurations);
        }

        base.Dispose(disposing);
    }
}
