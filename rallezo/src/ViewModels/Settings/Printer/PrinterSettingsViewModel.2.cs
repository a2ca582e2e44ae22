/*
 * Backs the printer settings tab. It loads the installed printers, the papers in use and the saved
 * print configurations. It lets the user add, edit and remove papers and per-paper print
 * configurations, and it persists the result. InitialiseAsync fills the collections and settings,
 * creates any configuration that an enabled paper flag still lacks, then projects everything into
 * one group per paper. Every command follows the same pattern: it changes InUsePapers,
 * PrintConfigurations or a paper's print-type flags, then rebuilds the groups. SaveData writes the
 * settings back, along with the papers and those configurations whose paper still exists.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using DynamicData;
using FluentAvalonia.UI.Controls;
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Extensions;
using rallezo.Interactions;
using rallezo.Interfaces;
using rallezo.Lang;
using rallezo.Services;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Pdf;
using rallezo.Services.Printing;
using rallezo.Services.Printing.Models;
using rallezo.Services.Printing.PrintControllers;
using rallezo.Services.Progress.Models;
using rallezo.Services.Settings;
using rallezo.ViewModels.Settings;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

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
    /// Selected printer for single-printer mode; it also becomes the printer of any configuration
    /// that EnsureConfigurationExists creates.
    /// </summary>
    [Reactive] private string _singlePrinterModeSelectedPrinter = string.Empty;
    [Reactive] private bool _singleFirstPageAccordion;
    [Reactive] private bool _preferMetadata;
    [Reactive] private bool _saveToMetadataOnPrint;
    [Reactive] private bool _printFilesInReverseOrder;
    [Reactive] private bool _printCopiesInReverseOrder;

    /// <summary>
    /// These collections are created once in the constructor and afterwards only cleared and
    /// refilled, never replaced. Bindings and the HasPapers subscription therefore stay attached to
    /// the same instances.
    /// </summary>
    private ObservableCollection<PaperUseModel> _inUsePapers;
    private ObservableCollection<PrintTypeViewModel> _printConfigurations;
    private ObservableCollection<PaperPrintConfigurationGroupViewModel> _paperConfigurationGroups;
    private ObservableCollection<string> _printers;

    public PrinterSettingsViewModel(ISettingsService settingsService,
        IPrintService printService,
        TranslationSource translationSource,
        ITestPdfService testPdfService,
        IPrintController printController,
        IPdfInitialisationService pdfInitialisationService)
        : base(translationSource, "PrinterSettings", "PrinterSettingsToolTip")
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

        AddOrEditCustomPaperCommand = ReactiveCommand.CreateFromTask<PaperUseModel>(AddOrEditCustomPaper);
        RemoveCustomPaperCommand = ReactiveCommand.Create<PaperUseModel>(RemoveCustomPaper);

        AddConfigurationForPaperCommand = ReactiveCommand.CreateFromTask<PaperPrintConfigurationGroupViewModel>(AddConfigurationForPaperAsync);
        RemovePrintConfigurationCommand = ReactiveCommand.Create<PrintTypeViewModel>(RemovePrintConfiguration);

        // ObservableCollection raises a change notification for Count, so this emits true whenever
        // at least one paper group exists and false once all are removed.
        HasPapers = this.WhenAnyValue(vm => vm.PaperConfigurationGroups.Count).Select(count => count > 0);

    }

    public ObservableCollection<PaperUseModel> InUsePapers => _inUsePapers;

    public ObservableCollection<PrintTypeViewModel> PrintConfigurations => _printConfigurations;

    public ObservableCollection<PaperPrintConfigurationGroupViewModel> PaperConfigurationGroups => _paperConfigurationGroups;

    public IObservable<bool> HasPapers { get; }

    public ObservableCollection<string> Printers => _printers;

    public override async Task InitialiseAsync()
    {
        // Load Installed Printers
        var printers = await _printService.GetInstalledPrinters();
        Printers.Clear();
        Printers.AddRange(printers);

        // Papers
        var papers = await _printService.LoadPaperUsesAsync();
        InUsePapers.Clear();
        InUsePapers.AddRange(papers);

        // Print Type Configurations
        var savedConfigurations = await _printService.LoadPrintConfigurationsAsync();
        var viewModels = savedConfigurations.Select(ptm => new PrintTypeViewModel(_printService, _translationSource, ptm));
        PrintConfigurations.Clear();
        PrintConfigurations.AddRange(viewModels);

        // If the saved printer name is not among the installed printers, the system default
        // printer is used instead.
        var savedPrinter = await _settingsService.ReadSettingAsync<string>("PrintSettings.SinglePrinterModePrinterName");
        if (Printers.Contains(savedPrinter))
        {
            SinglePrinterModeSelectedPrinter = savedPrinter;
        }
        else
        {
            var defaultPrinter = await _printService.GetDefaultPrinter();
            SinglePrinterModeSelectedPrinter = defaultPrinter;
        }
        
        SingleFirstPageAccordion = await _settingsService.ReadSettingAsync<bool>("PrintSettings.SingleFirstPageAccordion");
        PreferMetadata = await _settingsService.ReadSettingAsync<bool>("PrintSettings.PreferMetadata");
        SaveToMetadataOnPrint = await _settingsService.ReadSettingAsync<bool>("PrintSettings.SaveToMetadataOnPrint");
        PrintFilesInReverseOrder = await _settingsService.ReadSettingAsync<bool>("PrintSettings.PrintFilesInReverseOrder");
        PrintCopiesInReverseOrder = await _settingsService.ReadSettingAsync<bool>("PrintSettings.PrintCopiesInReverseOrder");

        // Must run after SinglePrinterModeSelectedPrinter is set, because configurations created
        // here take that printer. The rebuild follows so the groups include the new
        // configurations.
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
        // Only configurations whose paper is still in use are saved. Configurations for removed
        // papers are dropped, while ones whose print type was merely disabled are kept.
        var existingPaperIds = InUsePapers.Select(p => p.Id).ToHashSet();
        var configModels = PrintConfigurations
            .Where(c => existingPaperIds.Contains(c.PaperModel!.Id))
            .Select(c => c.ToModel());
        await _printService.SavePrintConfigurationsAsync(configModels);
    }

    private void RebuildPaperConfigurationGroups()
    {
        // Captures each group's expanded state by paper id before the groups are recreated, so the
        // open groups stay open. Paper ids must be unique here, because ToDictionary throws on a
        // duplicate key.
        var expandedByPaperId = PaperConfigurationGroups.ToDictionary(g => g.Paper.Id, g => g.IsExpanded);

        // Standard papers (key 0) come before custom papers (key 1), then by name. For example,
        // custom "A4 Thick" and standard "Letter" sort as Letter, then A4 Thick.
        var groups = InUsePapers
            .OrderBy(GetPaperSortKey)
            .ThenBy(p => p.Name)
            .Select(paper =>
            {
                // Configurations whose print type is switched off on the paper stay in
                // PrintConfigurations but are hidden from the group. They are listed in the order
                // Single, DoubleLong, DoubleShort, Booklet, TwoUp.
                var configs = PrintConfigurations
                    .Where(c => c.PaperModel.Id == paper.Id && IsConfigurationEnabled(paper, c.PrintType))
                    .OrderBy(c => GetPrintTypeSortOrder(c.PrintType))
                    .ToList();

                var group = new PaperPrintConfigurationGroupViewModel(paper, configs, _translationSource);

                if (expandedByPaperId.TryGetValue(paper.Id, out var wasExpanded))
                    group.IsExpanded = wasExpanded;

                return group;
            });

        // The group query is lazy and only runs during AddRange, after Clear. This is safe because
        // the expanded states were already copied into the dictionary.
        PaperConfigurationGroups.Clear();
        PaperConfigurationGroups.AddRange(groups);
    }

    private void EnsureEnabledConfigurationsExist()
    {
        // Creates at most one configuration per paper and print-type pair. Pairs that already have
        // one are left untouched.
        foreach (var paper in InUsePapers)
        {
            foreach (var printType in GetEnabledPrintTypes(paper))
            {
                EnsureConfigurationExists(paper, printType);
            }
        }
    }

    private IEnumerable<PrintType> GetEnabledPrintTypes(PaperUseModel paper)
    {
        // Yields the enabled print types in the same fixed order that GetPrintTypeSortOrder uses.
        if (paper.Single) yield return PrintType.Single;
        if (paper.DoubleLong) yield return PrintType.DoubleLong;
        if (paper.DoubleShort) yield return PrintType.DoubleShort;
        if (paper.Booklet) yield return PrintType.Booklet;
        if (paper.TwoUp) yield return PrintType.TwoUp;
    }

    /// <summary>
    /// Read counterpart of SetConfigurationEnabled; an unknown print type counts as disabled.
    /// </summary>
    private bool IsConfigurationEnabled(PaperUseModel paper, PrintType printType) => printType switch
    {
        PrintType.Single => paper.Single,
        PrintType.DoubleLong => paper.DoubleLong,
        PrintType.DoubleShort => paper.DoubleShort,
        PrintType.Booklet => paper.Booklet,
        PrintType.TwoUp => paper.TwoUp,
        _ => false
    };

    /// <summary>
    /// Unknown print types leave the paper unchanged.
    /// </summary>
    private void SetConfigurationEnabled(PaperUseModel paper, PrintType printType, bool enabled)
    {
        switch (printType)
        {
            case PrintType.Single: paper.Single = enabled; break;
            case PrintType.DoubleLong: paper.DoubleLong = enabled; break;
            case PrintType.DoubleShort: paper.DoubleShort = enabled; break;
            case PrintType.Booklet: paper.Booklet = enabled; break;
            case PrintType.TwoUp: paper.TwoUp = enabled; break;
        }
    }

    private PrintTypeViewModel EnsureConfigurationExists(PaperUseModel paper, PrintType printType)
    {
        // A configuration is identified by paper id plus print type. If one exists, including one
        // whose type was disabled earlier, it is reused with its previous settings.
        var existing = PrintConfigurations.FirstOrDefault(c => c.PaperModel.Id == paper.Id && c.PrintType == printType);

        if (existing is not null)
            return existing;

        // May be an empty string if no printer has been selected or no default printer is
        // reported.
        var defaultPrinter = SinglePrinterModeSelectedPrinter;

        // New configurations get a fresh id and no scaling or alignment.
        var viewModel = new PrintTypeViewModel(_printService, _translationSource, paper, defaultPrinter)
        {
            Id = Guid.NewGuid(),
            PrintType = printType,
            ScaleMode = PrintScaleMode.None,
            Alignment = PrintAlignment.None
        };
        PrintConfigurations.Add(viewModel);
        return viewModel;
    }

    private static int GetPaperSortKey(PaperUseModel paper) => paper.IsCustom ? 1 : 0;

    /// <summary>
    /// Unknown print types sort last with 999.
    /// </summary>
    private static int GetPrintTypeSortOrder(PrintType printType) => printType switch
    {
        PrintType.Single => 0,
        PrintType.DoubleLong => 1,
        PrintType.DoubleShort => 2,
        PrintType.Booklet => 3,
        PrintType.TwoUp => 4,
        _ => 999
    };

    #region OpenPrintSettingsCommand

    public ReactiveCommand<PrintTypeViewModel, Unit> OpenPrintSettingsCommand { get; }

    private async Task OpenPrintSettings(PrintTypeViewModel viewModel)
    {
        try
        {
            // The service works on a model copy. Its printer, device settings and macOS preset are
            // read back from that model afterwards, and the groups are rebuilt so the change
            // shows. Only ServiceException is handled here; any other exception surfaces through
            // the command.
            var model = viewModel.ToModel();
            await _printService.OpenPrintSettingsAsync(model);
            viewModel.DevMode = model.DevMode;
            viewModel.SelectedPrinter = model.SelectedPrinter;
            viewModel.MacPrintPreset = model.MacPrintPreset;
            RebuildPaperConfigurationGroups();
        }
        catch (ServiceException e)
        {
            await Notifier.NotifyGenericErrors(_translationSource, e);
        }
    }

    #endregion

    #region AddOrEdit Custom Paper

    public ReactiveCommand<PaperUseModel, Unit> AddOrEditCustomPaperCommand { get; }

    public async Task AddOrEditCustomPaper(PaperUseModel? paper = null)
    {
        var dialogViewModel = new AddOrEditPaperDialogViewModel();
        // With no paper this adds a new one; otherwise it edits the given paper.
        var isEdit = paper is not null;
        if (isEdit)
        {
            dialogViewModel.Edit(paper!);
        }

        var result = await Interactions.Interactions.ShowAddOrEditPaperDialog.Handle(
            new ContentDialogParamsModel<AddOrEditPaperDialogViewModel>(
                _translationSource,
                isEdit
                    ? _translationSource["EditPaper"]
                    : _translationSource["AddPaper"],
                dialogViewModel,
                true,
                false,
                ContentDialogButton.Primary,
                _translationSource["Save"],
                null,
                _translationSource["Cancel"]));

        // A null result means the dialog was cancelled, so nothing changes.
        if (result is null) return;

        if (isEdit)
        {
            // The edited paper replaces the old instance. Configurations that point to the same
            // paper id are moved to the new instance so later id and flag lookups agree.
            InUsePapers.Replace(paper!, result);

            foreach (var config in PrintConfigurations.Where(c => c.PaperModel.Id == result.Id))
            {
                config.PaperModel = result;
            }
        }
        else
        {
            InUsePapers.Add(result);
        }

        // Print types newly enabled in the dialog get a configuration before the groups are
        // rebuilt.
        EnsureEnabledConfigurationsExist();
        RebuildPaperConfigurationGroups();
    }

    #endregion

    #region RemoveCustomPaper

    public ReactiveCommand<PaperUseModel, Unit> RemoveCustomPaperCommand { get; }

    private void RemoveCustomPaper(PaperUseModel paper)
    {
        InUsePapers.Remove(paper);
        // Unlike RemovePrintConfiguration, this removes the paper's configurations outright as
        // well as the paper.
        PrintConfigurations.RemoveAll(c => c.PaperModel.Id == paper.Id);
        RebuildPaperConfigurationGroups();
    }

    #endregion

    #region AddConfigurationForPaper

    public ReactiveCommand<PaperPrintConfigurationGroupViewModel, Unit> AddConfigurationForPaperCommand { get; }

    private async Task AddConfigurationForPaperAsync(PaperPrintConfigurationGroupViewModel group)
    {
        // If no print type can be added for this paper, no dialog is shown.
        var availableTypes = GetAvailablePrintTypesForPaper(group.Paper).ToList();

        if (availableTypes.Count == 0) return;

        var dialogViewModel = new AddPrintConfigurationDialogViewModel(group.PaperName, availableTypes, _translationSource);
        var result = await Interactions.Interactions.ShowAddPrintConfigurationDialog.Handle(
            new ContentDialogParamsModel<AddPrintConfigurationDialogViewModel>(
                _translationSource,
                _translationSource["AddPrintConfiguration"],
                dialogViewModel,
                true,
                false,
                ContentDialogButton.Primary,
                _translationSource["Add"],
                null,
                _translationSource["Cancel"]));

        // Any result that is not a PrintType, including a cancelled dialog, ends the command
        // without changes.
        if (result is not PrintType printType) return;

        SetConfigurationEnabled(group.Paper, printType, true);

        // Either reuses an earlier configuration for this type or creates one. A reused
        // configuration with a blank printer falls back to the current single-printer selection.
        var config = EnsureConfigurationExists(group.Paper, printType);
        if (string.IsNullOrWhiteSpace(config.SelectedPrinter))
            config.SelectedPrinter = SinglePrinterModeSelectedPrinter;
        // Set before the rebuild so the captured expanded state keeps this group open after it is
        // recreated.
        group.IsExpanded = true;
        RebuildPaperConfigurationGroups();
    }

    #endregion

    #region RemovePrintConfiguration

    public ReactiveCommand<PrintTypeViewModel, Unit> RemovePrintConfigurationCommand { get; }

    private void RemovePrintConfiguration(PrintTypeViewModel configuration)
    {
        // Looks up the paper instance held in InUsePapers, so the flag change lands on the object
        // that SaveData persists. A configuration whose paper is no longer in use is ignored.
        var paper = InUsePapers.FirstOrDefault(p => p.Id == configuration.PaperModel.Id);
        if (paper is null) return;

        // Only the paper's flag is cleared; the configuration stays in PrintConfigurations and is
        // still saved. Re-adding the same type restores its earlier settings.
        SetConfigurationEnabled(paper, configuration.PrintType, false);
        RebuildPaperConfigurationGroups();
    }

    #endregion

    #region TestPrint

    public ReactiveCommand<PrintTypeViewModel, Unit> PrintTestPrintCommand { get; }
    private async Task PrintTestPrintAsync(PrintTypeViewModel printTypeViewModel)
    {
        string? tempPath = null;
        try
        {
            var printTypeModel = printTypeViewModel.ToModel();

            // PDF creation, page setup and printing run on the thread pool, one after another. The
            // test document is printed once, as a single selected file with the configuration's
            // paper and print type.
            tempPath = await Task.Run(() => _testPdfService.CreateTestPrintPdfAsync(printTypeModel, CancellationToken.None));

            PDFFileModel fileModel = new(tempPath)
            {
                PrintedPageSize = printTypeViewModel.PaperModel,
                NumCopies = 1,
                SelectedPrintType = printTypeViewModel.PrintType,
                IsSelected = true
            };

            await Task.Run(() => _pdfInitialisationService.InitialisePages(fileModel));
            await Task.Run(() => _printController.Print([fileModel], new Progress<PrintingProgressReportModel>(), printTypeModel));
        }
        finally
        {
            // Deletes the temporary PDF even when page setup or printing throws. If creation
            // itself failed, tempPath is still null, File.Exists returns false and nothing is
            // deleted. Exceptions are not caught here.
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }

    #endregion
}
