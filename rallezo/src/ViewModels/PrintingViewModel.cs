/*
 * Drives the printing tab. Tab-wide choices for paper, print type, copies and numbering are pushed
 * into every ticked file. A throttled pipeline re-previews copy labels whenever the file list or
 * any numbering-related file property changes, and stamps each file with a label summary and a
 * clash message. Print validates the printer setup first, can save settings to metadata, and then
 * hands the files to the print controller on a worker thread. The controller's reports come back
 * through a Progress object and become the bar value and stage text. Paper models load in the
 * background as soon as the view model is built.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using DynamicData;
using DynamicData.Binding;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using rallezo.Context;
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Extensions;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Models;
using rallezo.Services.Exceptions;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Metadata;
using rallezo.Services.Pdf;
using rallezo.Services.Printing;
using rallezo.Services.Printing.Models;
using rallezo.Services.Printing.PrintControllers;
using rallezo.Services.Progress.Models;
using rallezo.Services.Results;
using rallezo.Services.Settings;
using rallezo.Utilities;
using rallezo.ViewModels.Printing;
using ReactiveUI;

namespace rallezo.ViewModels;

public class PrintingViewModel : ContainsFilesTabViewModelBase, IContainsFiles
{
    private readonly IPrintService _printService;
    private readonly IPrintController _printController;
    private readonly ISettingsService _settingsService;
    private readonly ICopyLabelService _copyLabelService;
    private readonly Services.Pdf.IPdfDrawingService _pdfDrawingService;
    private double _dataGridHeight;
    private int _allCopies;
    private bool _allNumbered;
    private ObservableCollection<PaperModel> _paperModels;
    private PaperModel? _selectedPaperModel;
    private PrintType? _selectedPrintType;

    public PrintingViewModel(IFilesContext filesContext, IPrintService printService, IPrintController printController, ILogger<PrintingViewModel> logger, ISettingsService settingsService, TranslationSource translationSource, ICopyLabelService copyLabelService, Services.Pdf.IPdfDrawingService pdfDrawingService, ProtectedFileGate protectedFileGate)
        : base(filesContext, logger, translationSource, protectedFileGate, "Print", "PrintToolTip")
    {
        _printService = printService;
        _printController = printController;
        _settingsService = settingsService;
        _copyLabelService = copyLabelService;
        _pdfDrawingService = pdfDrawingService;
        _icon = "mdi-printer";
        
        _paperModels = [];

        // Progress<T> raises ProgressChanged on the synchronization context captured when it is
        // constructed, so reports made from the background print task are not handled on the
        // worker thread.
        _progress = new Progress<PrintingProgressReportModel>();
        Progress.ProgressChanged += OnProgressChanged;
        
        this.WhenAnyValue(x => x.FilesContext.Files.Count)
            .Subscribe(x =>
            {
                // Gives 66.5 plus 44 per file, with a floor of 500. For example, 9 files give
                // 462.5, so the height is 500, while 12 files give 594.5.
                DataGridHeight = 66.5 + (x * 44) > 500 ? (66.5 + (x * 44)) : 500;
            });
        
        NumberAllCommand = ReactiveCommand.Create<bool>(NumberAll);
        OverrideAllCommand = ReactiveCommand.Create<bool>(OverrideAll);
        // Both commands are enabled only while HasFilesObservable last emitted true.
        PrintCommand = ReactiveCommand.CreateFromTask(() => Print(Progress), FilesContext.HasFilesObservable);
        SaveMetadataCommand = ReactiveCommand.CreateFromTask(SaveMetadata, FilesContext.HasFilesObservable);
        _printController = printController;

        // Re-preview against the current files whenever any of them changes,
        // coalescing bursts of updates.
        FilesContext.Files.ToObservableChangeSet()
            .Select(_ => Unit.Default)
            .Merge(FilesContext.Files.ToObservableChangeSet()
                .WhenAnyPropertyChanged(nameof(FileModel.IsSelected), nameof(FileModel.NumCopies),
                    nameof(FileModel.AddNumbering), nameof(FileModel.DeskNumberPrefix),
                    nameof(FileModel.FirstDeskNumber), nameof(FileModel.LastDeskNumber),
                    nameof(FileModel.CopyNumbering), nameof(FileModel.FirstLabel),
                    nameof(FileModel.FirstSubLabel), nameof(FileModel.TotalOverride),
                    nameof(FileModel.SectionDetails))
                .Select(_ => Unit.Default))
            .Throttle(TimeSpan.FromMilliseconds(200))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Select(_ => Observable.FromAsync(async () =>
            {
                try
                {
                    await Dispatcher.UIThread.InvokeAsync(RefreshCopyLabelsAsync);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "An error occurred while previewing copy labels");
                }
            }))
            .Concat()
            .Subscribe();

        // Not awaited, so PaperModels is replaced whenever the load finishes, possibly after the
        // view has bound to the empty collection.
        InitialiseAsync().ContinueWith(t => _logger.LogError(t.Exception, "An error occurred while loading paper models"),
            TaskContinuationOptions.OnlyOnFaulted);
        
        // Goes through the same Progress as a print run, so OnProgressChanged sets the bar and
        // stage text. Because the handler is posted, it may run after the constructor returns.
        var report = new PrintingProgressReportModel
        {
            ProgressMax = 100,
            ProgressIncrement = 100// set to complete
        };
        ((IProgress<PrintingProgressReportModel>)Progress).Report(report);

    }

    public double DataGridHeight
    {
        get => _dataGridHeight;
        set => this.RaiseAndSetIfChanged(ref _dataGridHeight, value);
    }
    
    /// <summary>
    /// The early return means setting the same number again does not re-push it. Files ticked after
    /// a change keep their own copies until AllCopies changes again.
    /// </summary>
    public int AllCopies
    {
        get => _allCopies;
        set
        {
            if (value == _allCopies) return;
            this.RaiseAndSetIfChanged(ref _allCopies, value);
            SetAllCopies();
        }
    }
    
    /// <summary>
    /// Written by NumberAll and recomputed from the ticked files on every label refresh, so a
    /// manual value lasts only until the next refresh.
    /// </summary>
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

    /// <summary>
    /// The setter pushes the value to ticked files even when it is unchanged or null. Clearing it
    /// therefore writes null into any file that is still ticked.
    /// </summary>
    public PaperModel? SelectedPaperModel
    {
        get => _selectedPaperModel;
        set
        {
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
        // Replaces the whole collection rather than editing it, so bindings see a new PaperModels
        // instance.
        PaperModels = (await _printService.LoadPapersAsync(true)).ToObservableCollection();
    }
    
    /// <summary>
    /// Only ticked files are changed; unticked files keep their own paper size.
    /// </summary>
    private void SetAllPaperModels(PaperModel selectedPaperModel)
    {
        foreach (var file in FilesContext.Files.Where(f => f.IsSelected))
        {
            file.PrintedPageSize = selectedPaperModel;
        }
    }
    
    private void SetAllPrintTypes(PrintType? selectedPrintType)
    {
        foreach (var file in FilesContext.Files.Where(f => f.IsSelected))
        {
            file.SelectedPrintType = selectedPrintType;
        }
    }

    private void SetAllCopies()
    {
        foreach (var file in FilesContext.Files.Where(f => f.IsSelected))
        {
            file.NumCopies = AllCopies;
        }
    }
    
    public ICommand NumberAllCommand { get; set; }
    /// <summary>
    /// Sets the header state straight away. The refresh pipeline then re-derives AllNumbered from
    /// the ticked files after its 200 ms throttle.
    /// </summary>
    private void NumberAll(bool isChecked)
    {
        AllNumbered = isChecked;
        foreach (var file in FilesContext.Files.Where(f => f.IsSelected))
        {
            file.AddNumbering = isChecked;
        }
    }
    
    public ICommand OverrideAllCommand { get; set; }
    /// <summary>
    /// Unlike copies and numbering, no tab-wide field records this choice, so the checkbox state is
    /// not kept here.
    /// </summary>
    private void OverrideAll(bool isChecked)
    {
        foreach (var file in FilesContext.Files.Where(f => f.IsSelected))
        {
            file.OverrideNumbering = isChecked;
        }
    }
    
    public ICommand SaveMetadataCommand { get; }

    /// <summary>
    /// The order is: stop if nothing is ticked, prepare any protected ticked files, then run the
    /// save under the shared error handling.
    /// </summary>
    private async Task SaveMetadata()
    {
        if (!await CheckHasSelectedFiles()) return;
        if (!await PrepareProtectedFilesAsync(FilesContext.Files.Where(f => f.IsSelected).ToList())) return;

        await ExecuteFunctionWithErrorHandling(SaveMetadataImpl);
    }

    private void SaveMetadataImpl()
    {
        var ticked = FilesContext.Files.Where(f => f.IsSelected).ToList();
        // Write access is checked for every ticked file before the single call that saves the
        // whole list.
        foreach (var file in ticked) EnsureFileWriteAccess(file);
        _printService.SavePrintSettingsMetadataToFiles(ticked);
    }

    /// <summary>
    /// Used by Print when the setting is on. It skips the write-access and protected-file steps
    /// that SaveMetadata performs.
    /// </summary>
    private void SavePrintSettingsOnPrint(IReadOnlyList<FileModel> ticked)
    {
        _printService.SavePrintSettingsMetadataToFiles(ticked);
    }
    
    public ReactiveCommand<Unit, Unit> PrintCommand { get; set; }

    private async Task Print(IProgress<PrintingProgressReportModel> progress)
    {
        // Begun before validation, so the finally reports it on every exit, including the early
        // returns. It runs before the using disposes the operation at method end.
        using var detailsNotSaved = DetailsNotSavedOperation.Begin();

        try
        {
            var filesToValidate = FilesContext.Files;
            var validationResult = await _printService.ValidatePrintRunSettings(filesToValidate);
            // A single non-configuration error is shown on its own. One configuration error, or
            // two errors of any kind, fall through to the framed message below.
            if (validationResult.Errors.Count == 1 &&
                validationResult.Errors.First() is PrintValidationErrorResult error &&
                !error.IsConfigurationError)
            {
                await Notifier.NotifyGenericErrors(_translationSource, error);
                return;
            }

            if (validationResult.Errors.Count > 0)
            {
                // Configuration problems are shown between a heading and a footer in one notice.
                List<ErrorResult> errors = [new ErrorResult("PrinterNotConfiguredHeading")];
                errors.AddRange(validationResult.Errors);
                errors.Add(new ErrorResult("PrinterNotConfiguredFooter"));
                await Notifier.NotifyGenericErrors(_translationSource, errors);
                return;
            }

            var report = InitialiseReport();
            progress.Report(report);

            // Awaiting a short delay yields control, giving the posted Initialising report a
            // chance to be shown before the save and print work begin.
            await Task.Delay(1);

            // Read on each run, so changing the setting takes effect on the next print without
            // rebuilding the tab.
            if (await _settingsService.ReadSettingAsync<bool>("PrintSettings.SaveToMetadataOnPrint"))
            {
                var ticked = FilesContext.Files.Where(f => f.IsSelected).ToList();
                await Task.Run(() => SavePrintSettingsOnPrint(ticked));
            }
            
            // The whole file collection is handed to the controller together with the progress
            // sink, and the work runs off the UI thread.
            await Task.Run(() => _printController.Print(FilesContext.Files, progress));

        }
        catch (PrintJobEndedWithProblemServiceException ex)
        {
            // The run error is optional. When present it gets its own notice first, and the
            // ended-with-problem notice follows in every case.
            var innerEx = ex.RunError;
            if (innerEx != null)
            {
                await NotifyPrintError(innerEx);
            }
            
            await Notifier.NotifyPrintJobsEndedWithProblem(_translationSource, ex);
        }
        catch (Exception ex)
        {
            await NotifyPrintError(ex);
        }
        finally
        {
            await Notifier.NotifyDetailsNotSaved(_translationSource, detailsNotSaved);
        }
    }
    
    private async Task NotifyPrintError(Exception ex)
    {
        // Page-not-made errors get a specific notice and are not logged here. Every other
        // exception is logged and shown with the support instruction.
        switch (ex)
        {
            case PrintPageNotMadeServiceException printPageEx:
                await Notifier.NotifyPrintPageNotMade(_translationSource, printPageEx);
                return;
                
            default:
                _logger.LogError(ex, "An error occurred while printing");
                await Notifier.NotifyGenericErrors(_translationSource, ex, "PrintErrorWithSupportInstruction");
                return;
        }
    }

    /// <summary>
    /// The base clear runs first. Resetting the tab-wide controls through their setters also pushes
    /// 0 copies and null paper and print type to any files still ticked.
    /// </summary>
    protected override void ClearFiles()
    {
        base.ClearFiles();
        AllNumbered = false;
        AllCopies = 0;
        SelectedPaperModel = null;
        SelectedPrintType = null;
    }

    private Progress<PrintingProgressReportModel> _progress;

    public Progress<PrintingProgressReportModel> Progress
    {
        get => _progress;
        set => this.RaiseAndSetIfChanged(ref _progress, value);
    }
    
    /// <summary>
    /// The maximum is pages to print times copies, summed over ticked files. For example, 3 pages ×
    /// 2 copies plus 5 pages × 1 copy gives 11 steps.
    /// </summary>
    private PrintingProgressReportModel InitialiseReport()
    {
        return new PrintingProgressReportModel()
        {
            CurrentStage = "Initialising",
            ProgressMax = FilesContext.Files.Where(f => f.IsSelected).Sum(f => (f.PagesToPrint.Count() * f.NumCopies)),
            ProgressIncrement = 0
        };
    }
    
    /// <summary>
    /// An empty stage means a per-page update, so the text is built from the file name, copy and
    /// page. Otherwise CurrentStage is a translation key such as Initialising.
    /// </summary>
    private void OnProgressChanged(object? sender, PrintingProgressReportModel e)
    {
        ProgressBarValue = e.ProgressPercentage;
        if (string.IsNullOrWhiteSpace(e.CurrentStage))
        {
            CurrentStage = _translationSource.GetString("PrintingProgressUpdate", e.FileName, e.CopyNumber.ToString(), e.PageNumber.ToString());
        }
        else
        {
            CurrentStage = _translationSource[e.CurrentStage!];
        }
    }

    private double _progressBarValue;
    
    public double ProgressBarValue
    {
        get => _progressBarValue;
        set => this.RaiseAndSetIfChanged(ref _progressBarValue, value);
    }

    private string _currentStage;
    
    public string CurrentStage
    {
        get => _currentStage;
        set => this.RaiseAndSetIfChanged(ref _currentStage, value);
    }

    public override async Task InitialiseAsync()
    {
        await InitialisePaperModels();
    }

    /// <summary>
    /// View model for the per-file copy label editor.
    /// </summary>
    public FileCopyNumbersViewModel? CopyNumbersFor(FileModel file)
    {
        // A new view model is built on each call, with prompt texts taken in the language current
        // at that moment.
        return new FileCopyNumbersViewModel(file, _pdfDrawingService,
            Texts());
    }

    /// <summary>
    /// The tabwide numbering — applies the same controls to every ticked document.
    /// </summary>
    public SetAllCopyNumbersViewModel SetAllCopyNumbers()
    {
        // Takes a snapshot of the ticked files, so ticking a file later does not add it to this
        // editor.
        var ticked = FilesContext.Files.Where(f => f.IsSelected).ToList();
        return new SetAllCopyNumbersViewModel(ticked, Texts());
    }

    /// <summary>
    /// The wording of the copy-label prompts, for the page's current language.
    /// </summary>
    private CopyNumbersTexts Texts() => CopyNumbersTexts.For(_translationSource);

    private string? _copyLabelClashes;

    public string? CopyLabelClashes
    {
        get => _copyLabelClashes;
        set => this.RaiseAndSetIfChanged(ref _copyLabelClashes, value);
    }

    /// <summary>
    /// Stamps each file with the copy labels it's carrying (and the bulk checkbox's
    /// state), previewing all files in one pass.
    /// </summary>
    public async Task RefreshCopyLabelsAsync()
    {
        // Snapshots avoid enumerating the live collection across the await below.
        var files = FilesContext.Files.ToList();
        var ticked = files.Where(f => f.IsSelected).ToList();

        // False when nothing is ticked, because All on an empty list would otherwise report true.
        AllNumbered = ticked.Count > 0 && ticked.All(f => f.AddNumbering);

        // The preview covers every file, ticked or not, so starts, counts and clashes account for
        // the whole set.
        var plan = await _copyLabelService.PreviewAsync(files);

        foreach (var file in files)
        {
            // In copy order.
            var labels = plan.Labels.Where(l => ReferenceEquals(l.Key, file))
                .OrderBy(l => l.Copy).ToList();
            // Labels are matched to this file by reference and sorted by copy. Spares are counted
            // apart from the numbered copies.
            var numbered = labels.Where(l => !l.IsSpare).ToList();
            var spares = labels.Count - numbered.Count;

            // For example, numbered texts A1, A2, A3 give the range A1 – A3, a single copy gives
            // just its text, and none gives null.
            var range = numbered.Count == 0 ? null
                : numbered.Count == 1 ? numbered[0].Text
                : $"{numbered[0].Text} – {numbered[^1].Text}";

            // One spare shows its own text, while three spares show the CopyNumbersSpares wording
            // with the count 3.
            var spareText = spares switch
            {
                0 => null,
                1 => labels.Single(l => l.IsSpare).Text,
                _ => _translationSource.GetStringWithLiteralArguments("CopyNumbersSpares", spares.ToString())
            };

            // Numbering off, or no labels at all, shows CopyNumbersNone. Otherwise the result is
            // the range, the spare text, or both, as in A1 – A3 + S1.
            file.CopyLabelsSummary = !file.AddNumbering || labels.Count == 0
                ? _translationSource["CopyNumbersNone"]
                : range is null
                    ? spareText
                    : spareText is null
                        ? range
                        : $"{range} + {spareText}";

            // Only replace the carried texts when there are none or they actually changed.
            file.CopyLabelsCounted = labels.FirstOrDefault()?.Counted;
            // An equal list leaves the existing instance in place. Null, when numbering is off, is
            // always written.
            var texts = file.AddNumbering ? labels.Select(l => l.Text).ToList() : null;
            if (texts is null || file.CopyLabelTexts is null || !texts.SequenceEqual(file.CopyLabelTexts))
            {
                file.CopyLabelTexts = texts;
            }
            
            // The start and total counts come from the plan for every file, whether or not it is
            // numbered.
            file.CopyLabelsStart = plan.StartOf(file);
            file.CopyTotalCounts = plan.CountsOf(file);
        }

        // Clashes are joined with commas into one message, and the message is null when there are
        // none.
        CopyLabelClashes = plan.Clashes.Count == 0 ? null
            : _translationSource.GetStringWithLiteralArguments("CopyLabelsClash", string.Join(", ", plan.Clashes));
    }
}
