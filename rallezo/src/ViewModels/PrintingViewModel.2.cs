/*
 * Drives a print tab: bulk values chosen here (copies, first and last desk numbers, paper, print
 * type, numbering and override flags) are copied onto every selected file in the shared files
 * context. Paper choices load in the background when the view model is built. Printing first
 * validates the files through the print service, then sends an opening progress report, may save
 * metadata, and hands the files and the Progress sink to the print controller on a worker thread.
 * Each report raises OnProgressChanged, which sets the bar value and the stage text. Saving
 * metadata needs a selected file, checks write access on every file, then writes print settings
 * through the print service.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using rallezo.Context;
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Extensions;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Printing;
using rallezo.Services.Printing.Models;
using rallezo.Services.Printing.PrintControllers;
using rallezo.Services.Progress.Models;
using rallezo.Services.Results;
using rallezo.Services.Settings;
using ReactiveUI;

namespace rallezo.ViewModels;

public class PrintingViewModel : ContainsFilesTabViewModelBase, IContainsFiles
{
    private double _dataGridHeight;
    private int _allCopies;
    /// <summary>
    /// Both desk number fields start at 1, so the setter's equality guard makes a first assignment
    /// of 1 leave the files untouched.
    /// </summary>
    private int _allFirstDeskNumbers = 1;
    private int _allLastDeskNumbers = 1;
    private bool _allNumbered;
    private ObservableCollection<PaperModel> _paperModels;
    private PaperModel _selectedPaperModel;
    private PrintType? _selectedPrintType;
    private readonly IPrintService _printService;
    private readonly IPrintController _printController;
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Progress&lt;T&gt; raises ProgressChanged on the SynchronizationContext that was current when
    /// it was built, so handlers run on the thread that created this view model when that thread
    /// has a context.
    /// </summary>
    private Progress<PrintingProgressReportModel> _progress;
    private double _progressBarValue;
    private string _currentStage;

    public PrintingViewModel(IFilesContext filesContext, IPrintService printService, IPrintController printController,
        ILogger<PrintingViewModel> logger, ISettingsService settingsService, TranslationSource translationSource)
        : base(filesContext, logger, translationSource, "Print", "PrintToolTip")
    {
        _printService = printService;
        _printController = printController;
        _settingsService = settingsService;
        _icon = "mdi-printer";
        _paperModels = new ObservableCollection<PaperModel>();
        _progress = new Progress<PrintingProgressReportModel>();
        // The handler is attached before the report in the last constructor step, so that first
        // report reaches the bar.
        Progress.ProgressChanged += OnProgressChanged;

        // Adjust the DataGrid height by number of files (44 = height per row, 500 = min height)
        this.WhenAnyValue(x => x.FilesContext.Files.Count)
            .Subscribe(x => DataGridHeight = (66.5 + x * 44) > 500 ? 66.5 + x * 44 : 500);

        NumberAllCommand = ReactiveCommand.Create<bool>(NumberAll);
        OverrideAllCommand = ReactiveCommand.Create<bool>(OverrideAll);
        // The command ignores its Unit argument and always reports through the current Progress
        // property; it can run only while HasFilesObservable yields true.
        PrintCommand = ReactiveCommand.CreateFromTask(
                (x) => Print(Progress),
            FilesContext.HasFilesObservable);
        SaveMetadataCommand =
            ReactiveCommand.CreateFromTask(SaveMetadata, FilesContext.HasFilesObservable);
        _printController = printController;
        // Paper loading runs on the thread pool; a fault is only logged, so PaperModels keeps the
        // empty collection made above.
        Task.Run(InitialiseAsync).ContinueWith(
            t => _logger.LogError(t.Exception, "An error occurred while loading papers"),
            TaskContinuationOptions.OnlyOnFaulted);
        // Seeds the bar with a report whose increment equals its maximum, before any print run
        // sends its own reports.
        Progress.Report(new PrintingProgressReportModel { ProgressMax = 100, ProgressIncrement = 100 });
    }

    public double DataGridHeight
    {
        get => _dataGridHeight;
        set => this.RaiseAndSetIfChanged(ref _dataGridHeight, value);
    }

    public int AllCopies
    {
        get => _allCopies;
        set
        {
            // Assigning the current value again does not reapply it, so a file edited by hand
            // keeps its own copies until the bulk value actually changes.
            if (value == _allCopies) return;

            this.RaiseAndSetIfChanged(ref _allCopies, value);
            SetAllCopies();
        }
    }

    public int AllFirstDeskNumbers
    {
        get => _allFirstDeskNumbers;
        set
        {
            if (value == _allFirstDeskNumbers) return;

            this.RaiseAndSetIfChanged(ref _allFirstDeskNumbers, value);
            SetAllFirstDeskNumbers();
        }
    }

    public int AllLastDeskNumbers
    {
        get => _allLastDeskNumbers;
        set
        {
            if (value == _allLastDeskNumbers) return;

            this.RaiseAndSetIfChanged(ref _allLastDeskNumbers, value);
            SetAllLastDeskNumbers();
        }
    }

    public bool AllNumbered
    {
        get => _allNumbered;
        set => this.RaiseAndSetIfChanged(ref _allNumbered, value);
    }

    public ObservableCollection<PaperModel> PaperModels
    {
        get => _paperModels;
        set => this.RaiseAndSetIfChanged(ref _paperModels, value);
    }

    public PaperModel SelectedPaperModel
    {
        get => _selectedPaperModel;
        set
        {
            // There is no equality guard here, so every assignment, including null from
            // ClearFiles, is written to all selected files.
            this.RaiseAndSetIfChanged(ref _selectedPaperModel, value);
            SetAllPaperModels(value);
        }
    }

    public PrintType? SelectedPrintType
    {
        get => _selectedPrintType;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedPrintType, value);
            SetAllPrintTypes(value);
        }
    }

    private async Task InitialisePaperModels()
    {
        var paperModels = await _printService.LoadPapersAsync(true);
        PaperModels = paperModels.ToObservableCollection();
    }

    /// <summary>
    /// Only files with IsSelected true change; with files A (selected) and B (not), only A gets the
    /// paper, and null clears it.
    /// </summary>
    private void SetAllPaperModels(PaperModel? selectedPaperModel)
    {
        var selectedFiles = FilesContext.Files.Where(f => f.IsSelected);

        foreach (var file in selectedFiles)
        {
            file.PrintedPageSize = selectedPaperModel;
        }
    }

    private void SetAllPrintTypes(PrintType? selectedPrintType)
    {
        var selectedFiles = FilesContext.Files.Where(f => f.IsSelected);

        foreach (var file in selectedFiles)
        {
            file.SelectedPrintType = selectedPrintType;
        }
    }

    private void SetAllCopies()
    {
        var selectedFiles = FilesContext.Files.Where(f => f.IsSelected);

        foreach (var file in selectedFiles)
        {
            file.NumCopies = AllCopies;
        }
    }

    private void SetAllFirstDeskNumbers()
    {
        var selectedFiles = FilesContext.Files.Where(f => f.IsSelected);

        foreach (var file in selectedFiles)
        {
            file.FirstDeskNumber = AllFirstDeskNumbers;
        }
    }

    private void SetAllLastDeskNumbers()
    {
        var selectedFiles = FilesContext.Files.Where(f => f.IsSelected);

        foreach (var file in selectedFiles)
        {
            file.LastDeskNumber = AllLastDeskNumbers;
        }
    }

    public ICommand NumberAllCommand { get; set; }

    /// <summary>
    /// The bool argument is written directly to AddNumbering on each selected file; unselected
    /// files keep their flag.
    /// </summary>
    private void NumberAll(bool isChecked)
    {
        var selectedFiles = FilesContext.Files.Where(f => f.IsSelected);

        foreach (var file in selectedFiles)
        {
            file.AddNumbering = isChecked;
        }
    }

    public ICommand OverrideAllCommand { get; set; }

    /// <summary>
    /// Works like NumberAll but sets OverrideNumbering.
    /// </summary>
    private void OverrideAll(bool isChecked)
    {
        var selectedFiles = FilesContext.Files.Where(f => f.IsSelected);

        foreach (var file in selectedFiles)
        {
            file.OverrideNumbering = isChecked;
        }
    }

    public ICommand SaveMetadataCommand { get; }

    private async Task SaveMetadata()
    {
        // Stops here when nothing is selected, although the save below covers every file in the
        // context.
        if (!await CheckHasSelectedFiles())
            return;

        await ExecuteFunctionWithErrorHandling(SaveMetadataImpl);
    }

    private void SaveMetadataImpl()
    {
        // All write-access checks run before anything is written, and they cover every file, not
        // only selected ones.
        foreach (var file in FilesContext.Files)
        {
            EnsureFileWriteAccess(file);
        }

        _printService.SavePrintSettingsMetadataToFiles(FilesContext.Files);
    }

    public ReactiveCommand<Unit, Unit> PrintCommand { get; set; }

    private async Task Print(IProgress<PrintingProgressReportModel> progress)
    {
        try
        {
            var validationResult = await _printService.ValidatePrintRunSettings(FilesContext.Files);

            // A lone error that is not a configuration error is shown by itself; anything else
            // falls through to the wrapped list below.
            if (validationResult.Errors.Count == 1
                && validationResult.Errors.First() is PrintValidationErrorResult error
                && !error.IsConfigurationError)
            {
                await _translationSource.NotifyGenericErrors(error as ErrorResult);
                return;
            }

            // The errors are framed by a heading and a footer entry; two errors give a list of
            // four.
            if (validationResult.Errors.Count > 0)
            {
                var errors = new List<ErrorResult>()
                {
                    new ("PrinterNotConfiguredHeading")
                };
                errors.AddRange(validationResult.Errors);
                errors.Add(new ("PrinterNotConfiguredFooter"));
                await _translationSource.NotifyGenericErrors(errors);
                return;
            }

            // The report's maximum is the page total for the run, so later reports are measured
            // against it.
            var report = InitialiseReport();
            progress.Report(report);
            // The short delay yields once, giving the posted "Initialising" update a chance to be
            // handled before the settings read and the metadata save.
            await Task.Delay(1);
            // Saving here reuses SaveMetadataImpl directly, so the selection check in SaveMetadata
            // is not repeated.
            if (await _settingsService.ReadSettingAsync<bool>("PrintSettings.SaveToMetadataOnPrint"))
                SaveMetadataImpl();

            // The controller runs on the thread pool and receives the same progress sink, so its
            // reports go back through OnProgressChanged.
            await Task.Run(() => _printController.Print(FilesContext.Files, progress));
        }
        catch (ServiceException ex)
        {
            // Service failures and all other exceptions are logged and reported to the user in the
            // same way.
            _logger.LogError(ex, "An error occurred while printing");
            await _translationSource.NotifyGenericErrors(ex, "PrintErrorWithSupportInstruction");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while printing");
            await _translationSource.NotifyGenericErrors(ex, "PrintErrorWithSupportInstruction");
        }
    }

    protected override void ClearFiles()
    {
        // The bulk setters below still push their new values to any files that are selected once
        // the base method has run.
        base.ClearFiles();
        AllNumbered = false;
        AllCopies = 0;
        SelectedPaperModel = null;
        SelectedPrintType = null;
    }

    public Progress<PrintingProgressReportModel> Progress
    {
        get => _progress;
        set => this.RaiseAndSetIfChanged(ref _progress, value);
    }

    private PrintingProgressReportModel InitialiseReport()
    {
        // ProgressMax counts page prints over selected files: 3 pages with 2 copies plus 5 pages
        // with 1 copy gives 11.
        return new PrintingProgressReportModel
        {
            CurrentStage = "Initialising",
            ProgressMax = FilesContext.Files.Where(f => f.IsSelected)
                .Sum(f => f.PagesToPrint.Count() * f.NumCopies),
            ProgressIncrement = 0
        };
    }

    private void OnProgressChanged(object sender, PrintingProgressReportModel e)
    {
        ProgressBarValue = e.ProgressPercentage;
        // An empty stage means a per-page update built from file name, copy and page; otherwise
        // the stage is a translation key such as "Initialising".
        if (String.IsNullOrWhiteSpace(e.CurrentStage))
            CurrentStage = _translationSource.GetString("PrintingProgressUpdate", e.FileName, e.CopyNumber.ToString(), e.PageNumber.ToString());
        else
            CurrentStage = _translationSource[e.CurrentStage];
    }

    public double ProgressBarValue
    {
        get => _progressBarValue;
        set => this.RaiseAndSetIfChanged(ref _progressBarValue, value);
    }

    public string CurrentStage
    {
        get => _currentStage;
        set => this.RaiseAndSetIfChanged(ref _currentStage, value);
    }

    /// <summary>
    /// Loads only the paper list; the constructor starts it without waiting for it to finish.
    /// </summary>
    public override async Task InitialiseAsync()
    {
        await InitialisePaperModels();
    }
}
