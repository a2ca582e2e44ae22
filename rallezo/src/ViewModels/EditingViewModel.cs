/*
 * Runs the editing tab: the editor's command state is combined with a saving flag to enable the
 * toolbar, cut, copy and save, and page and file messages from the message bus are passed on to
 * the editor. Saving draws the editor's canvas objects into the files as one history step. The
 * editor is then told which objects each file kept, and every file that kept them is announced
 * along with the ids hidden before the save. When files arrive while the history context is busy,
 * a history hold is taken and released once their saved objects have been recovered. File details
 * are edited through a view model whose saves also join the history.
 */
using Microsoft.Extensions.Logging;
using rallezo.Context;
using rallezo.Context.History;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.Exceptions;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Helpers;
using rallezo.Services.Metadata;
using rallezo.Services.Pdf;
using rallezo.Services.Pdf.Models;
using rallezo.Services.Progress.Models;
using rallezo.ViewModels.Editor;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Input;
using static System.Net.Mime.MediaTypeNames;
using Avalonia.Threading;
using DynamicData.Binding;
using DynamicData;
using Path = System.IO.Path;
using rallezo.Services.Editor.SavedObjects;
using static rallezo.Services.Editor.SavedObjects.SavedCanvasObjects;
using rallezo.Utilities;

namespace rallezo.ViewModels;

public class EditingViewModel : ContainsFilesTabViewModelBase, IContainsFiles, IActivatableViewModel
{
    public ViewModelActivator Activator { get; } = new();
    /// <summary>
    /// True only while SaveWithBusyState runs; it feeds ToolbarEnabled, so the toolbar and save are
    /// disabled during a save.
    /// </summary>
    private readonly BehaviorSubject<bool> _isSaving = new(false);
    private readonly IPdfDrawingService _pdfService;
    private readonly IFileDetailsService _fileDetailsService;
    private readonly MissingFileNotifier _missingFileNotifier;
    /// <summary>
    /// The hold taken when files arrive during a busy history operation; it stays null when none is
    /// held, so at most one is ever held, and it is cleared after the recovery that follows.
    /// </summary>
    private IDisposable? _recoveryHold;

    public EditingViewModel(
        IFilesContext filesContext,
        ILogger<ContainsFilesTabViewModelBase> logger,
        IPdfDrawingService pdfService,
        IFileDetailsService fileDetailsService,
        EditorViewModel editorViewModel,
        TranslationSource translationSource,
        ProtectedFileGate protectedFileGate,
        MissingFileNotifier missingFileNotifier)
        : base(filesContext, logger, translationSource, protectedFileGate, "Editing", "EditingToolTip")
    {
        _pdfService = pdfService;
        _fileDetailsService = fileDetailsService;
        _missingFileNotifier = missingFileNotifier;

        _editorViewModel = editorViewModel;
        _icon = "mdi-file-edit";
        // The toolbar is enabled only while the editor allows commands and no save is running;
        // DistinctUntilChanged stops repeated values from notifying again.
        ToolbarEnabled = EditorViewModel.CommandsEnabled.CombineLatest(_isSaving, (commandsEnabled, isSaving) => commandsEnabled && !isSaving).DistinctUntilChanged();
        CanCutOrCopyEnabled = EditorViewModel.CanCutOrCopy.CombineLatest(ToolbarEnabled, (canCutOrCopy, toolbarEnabled) => canCutOrCopy && toolbarEnabled).DistinctUntilChanged();

        _progress = new Progress<ProgressReportModel>();
        Progress.ProgressChanged += OnProgressChanged;

        OverrideAllCommand = ReactiveCommand.Create<bool>(OverrideAll);

        // Follows whichever file is selected; Switch drops the previous file's IsSelected stream
        // when the selection moves, and with no selected file it gives false.
        var anUntickedFile = Observable.Switch(this.WhenAnyValue(vm => vm.FilesContext.SelectedFile)
            .Select(file => file != null
                ? file.WhenAnyValue(f => f.IsSelected).Select(ticked => !ticked)
                : Observable.Return(false)));

        // The note shows only when there are files, the selected file is unticked and the editor
        // has objects hidden by ticks.
        ShowsUntickedFileNote = Observable.CombineLatest(
                anUntickedFile,
                this.WhenAnyValue(vm => vm.EditorViewModel.HasObjectsHiddenByTick),
                FilesContext.HasFilesObservable,
                (unticked, hidden, hasFiles) => hasFiles && unticked && hidden)
            .DistinctUntilChanged();

           // AutoRefresh re-runs the query whenever any file's IsSelected changes; only ticked PDF
           // files count, and StartWith gives false before the first change set arrives.
           var hasATickedFile = FilesContext.Files.ToObservableChangeSet()
            .AutoRefresh(f => f.IsSelected)
            .QueryWhenChanged(files => files.Any(f => f.IsSelected && f is PDFFileModel))
            .StartWith(false);

        // Save is possible only when the toolbar is enabled, the editor has unsaved changes and at
        // least one PDF is ticked; the result is observed on the main thread because it drives the
        // command's availability.
        var resaveVisible = Observable.CombineLatest(
                ToolbarEnabled,
                this.WhenAnyValue(vm => vm.EditorViewModel.HasUnsavedChanges),
                hasATickedFile,
                (toolbarEnabled, hasUnsavedChanges, hasTicked) => toolbarEnabled && hasUnsavedChanges && hasTicked)
            .DistinctUntilChanged()
            .ObserveOn(RxSchedulers.MainThreadScheduler);

        // The command's parameter is ignored and the Progress property is passed instead, so
        // reports reach OnProgressChanged.
        SaveCommand = ReactiveCommand.CreateFromTask<IProgress<ProgressReportModel>, Unit>(x => SaveWithBusyState(Progress), resaveVisible);

        // Started without awaiting, because a constructor can't await; the editor initialises in
        // the background.
        _ = InitialiseAsync();

        // An opening report whose increment equals its maximum, 100 of 100.
        var progress = new ProgressReportModel();
        progress.ProgressMax = 100;
        progress.ProgressIncrement = 100;
        ((IProgress<ProgressReportModel>)Progress).Report(progress);

        // Watch for files being removed from the files manager, which will alert that we should remove their canvas objects
        MessageBus.Current.Listen<List<string>>("FilesRemoved").Subscribe(EditorViewModel.OnRemoveFiles);

        // Subscribe to the different messages so that the two views can communicate
        MessageBus.Current.Listen<PagesRemovedPayload>("PagesRemoved").Subscribe(payload =>
        {
            EditorViewModel.OnRemovePages(payload.FullFileName, payload.PageRangeToRemove);
        });

        MessageBus.Current.Listen<PagesInsertedPayload>("PagesInserted").Subscribe(payload =>
        {
            EditorViewModel.OnInsertPages(payload.FullFileName, payload.InsertionIndex, payload.NumPagesToInsert);
        });

        MessageBus.Current.Listen<PagesMovedPayload>("PagesMoved").Subscribe(payload =>
        {
            EditorViewModel.OnMovePages(payload.FullFileName, payload.NewPageIndices);
        });

        MessageBus.Current.Listen<PageDuplicatedPayload>("PageDuplicated").Subscribe(payload =>
        {
            EditorViewModel.OnDuplicatePage(payload.FullFileName, payload.PageToDuplicateIndex, payload.CurrentPageNumber, payload.NumPages);
        });

        MessageBus.Current.Listen<FileContentReplacedPayload>("FileContentReplaced").Subscribe(payload =>
        {
            EditorViewModel.OnFileContentReplaced(payload.FullFileName);
        });

        rallezo.Context.History.FileDetailsHistory.Track(History, FilesContext.Files, EditorViewModel.RefreshFileDetailsText);

        EditorViewModel.WaitsForSavedObjects = true;
        EditorViewModel.KeepsPageWhileAway = true;
        FilesContext.Files.CollectionChanged += (_, e) =>
        {
            // Only one hold is taken: on the first Add or Reset while the history context is busy,
            // and not again until the recovery clears it.
            if (_recoveryHold == null
                && e.Action is NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Reset
                && FilesContext.HistoryContext.IsBusy)
                _recoveryHold = FilesContext.HistoryContext.HoldStep();
        };
        // Every collection change, plus one at start-up from StartWith, restarts a one-second
        // throttle, so recovery runs once the changes stop; for example, three files added 300 ms
        // apart lead to one recovery about a second after the last.
        Observable.FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler, System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
                h => FilesContext.Files.CollectionChanged += h, h => FilesContext.Files.CollectionChanged -= h)
            .Select(_ => Unit.Default)
            .StartWith(Unit.Default)
            // Once a moment after the files stop coming, however the collection was changed to bring them here.
            .Throttle(TimeSpan.FromSeconds(1))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(async _ =>
            {
                // Files already listed in RecoveredObjectIds are skipped, so later bursts of
                // changes don't recover the same file twice.
                await RecoverSavedObjectsAsync(FilesContext.Files.Where(f => !EditorViewModel.RecoveredObjectIds.ContainsKey(f)).ToList());
                _recoveryHold?.Dispose();
                _recoveryHold = null;
            });

        // An insertion also rescans that one file, with no RecoveredObjectIds filter, so its saved
        // objects are read again even if they were recovered before.
        MessageBus.Current.Listen<PagesInsertedPayload>("PagesInserted").ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(async (PagesInsertedPayload payload) => await RecoverSavedObjectsAsync(
                FilesContext.Files.Where(f => f.FullFileName == payload.FullFileName).ToList()));

        MessageBus.Current.Listen<FilesAddedPayload>("FilesAdded").ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(async (FilesAddedPayload payload) =>
            {
                // Names are matched without regard to case when picking the added files.
                var added = payload.FullFileNames.ToHashSet(StringComparer.OrdinalIgnoreCase);

                await RecoverSavedObjectsAsync(FilesContext.Files
                    .Where(f => added.Contains(f.FullFileName) && !EditorViewModel.RecoveredObjectIds.ContainsKey(f))
                    .ToList());
                // This may release the hold before the throttled path runs; that path then finds
                // it null and skips the release.
                _recoveryHold?.Dispose();
                _recoveryHold = null;
            });
    }

    /// <summary>
    /// Returns at once for an empty list. Failures are logged and swallowed so the subscriptions
    /// that call this keep running. Objects that every file saved for its foldouts are merged only
    /// until the editor has read saved objects once.
    /// </summary>
    private async Task RecoverSavedObjectsAsync(IReadOnlyList<IFile> files)
    {
        if (files.Count == 0)
            return;

        try
        {
            await EditorViewModel.RecoverSavedObjectsAsync(files, merge: !EditorViewModel.HasReadSavedObjects);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "The editor's objects saved in the files couldn't be brought back.");
        }
    }

    /// <summary>
    /// Assigned in the constructor before any use.
    /// </summary>
    private EditorViewModel _editorViewModel = default!;

    public EditorViewModel EditorViewModel
    {
        get => _editorViewModel;
        set => this.RaiseAndSetIfChanged(ref _editorViewModel, value);
    }

    /// <summary>
    /// Gives null when building the details throws; the reason is reported in the background and is
    /// not awaited.
    /// </summary>
    public FileDetailsViewModel? TryFileDetailsFor(IFile file)
    {
        try
        {
            return FileDetailsFor(file);
        }
        catch (Exception exception)
        {
            _ = DetailsNotOpenedAsync(file, exception);
            return null;
        }
    }

    /// <summary>
    /// A held IOException gives an in-use warning that names the file. Not-found errors are wrapped
    /// as FileMissingServiceException so the missing-file notifier can offer to relocate the file.
    /// Anything the notifier doesn't handle goes to HandleExecutionException with the original
    /// exception. A failure while reporting is only logged.
    /// </summary>
    private async Task DetailsNotOpenedAsync(IFile file, Exception exception)
    {
        try
        {
            if (exception is IOException occupied && FileProblems.IsHeld(occupied))
                await Notifier.NotifyWarning(_translationSource,
                    _translationSource.GetStringWithLiteralArguments("FileDetailsInUse", Path.GetFileName(file.FullFileName)));
            else
            {
                Exception asService = exception is FileNotFoundException or DirectoryNotFoundException or DriveNotFoundException
                    ? new FileMissingServiceException(file.FullFileName, exception)
                    : exception;

                if (!await _missingFileNotifier.HandleAsync(file, asService))
                    await HandleExecutionException(exception);
            }
        }
        catch (Exception why)
        {
            _logger.LogError(why, "Why a file's details couldn't be opened wasn't said.");
        }
    }

    /// <summary>
    /// The details of the files opened, for when a file's are asked for, editing them as a step of the history.
    /// </summary>
    public FileDetailsViewModel FileDetailsFor(IFile file)
        => new FileDetailsViewModel(_fileDetailsService, file, FilesContext.Files.ToList(), PrepareProtectedFilesAsync,
            saved: EditorViewModel.RefreshFileDetailsText,
            asStep: async save =>
            {
                // A file's details join the history as a step.
                await History.WaitTillIdleAsync();

                // The notice in finally runs whether the save succeeded or threw, and only then is
                // detailsNotSaved disposed at the end of the lambda.
                using var detailsNotSaved = DetailsNotSavedOperation.Begin();
                try
                {
                    // Everything save changes forms a single undoable step, and disposing the step
                    // ends it even when save throws.
                    await using (History.BeginStep(HistoryDescription.EditFileDetails))
                        await save();
                }
                finally
                {
                    await Notifier.NotifyDetailsNotSaved(_translationSource, detailsNotSaved);
                }
            });

    /// <summary>
    /// The maximum is the file count and the increment is zero; Save overwrites the increment for
    /// its final report.
    /// </summary>
    private ProgressReportModel InitialiseReport()
    {
        return new ProgressReportModel()
        {
            CurrentStage = "Initialising",
            ProgressMax = FilesContext.Files.Count,
            ProgressIncrement = 0
        };
    }

    /// <summary>
    /// Progress&lt;T&gt; raises this event on the synchronization context captured when it was
    /// created in the constructor.
    /// </summary>
    private void OnProgressChanged(object? sender, ProgressReportModel e)
    {
        ProgressBarValue = e.ProgressPercentage;
    }

    private double _progressBarValue;
    public double ProgressBarValue
    {
        get => _progressBarValue;
        set => this.RaiseAndSetIfChanged(ref _progressBarValue, value);
    }

    private Progress<ProgressReportModel> _progress;
    public Progress<ProgressReportModel> Progress
    {
        get => _progress;
        set => this.RaiseAndSetIfChanged(ref _progress, value);
    }

    public override async Task InitialiseAsync()
    {
        await EditorViewModel.InitialiseAsync();
    }

    public ICommand OverrideAllCommand { get; set; }
    /// <summary>
    /// Every file, ticked or not, gets the same OverrideNumbering value.
    /// </summary>
    private void OverrideAll(bool isChecked)
    {
        for (int i = 0; i < FilesContext.Files.Count; i++)
        {
            if (isChecked)
            {
                FilesContext.Files[i].OverrideNumbering = true;
            }
            else
            {
                FilesContext.Files[i].OverrideNumbering = false;
            }
        }
    }

    public IObservable<bool> ToolbarEnabled { get; }
    public IObservable<bool> IsSaving => _isSaving;
    public IObservable<bool> CanCutOrCopyEnabled { get; }
    public ReactiveCommand<IProgress<ProgressReportModel>, Unit> SaveCommand { get; set; }
    public IObservable<bool> ShowsUntickedFileNote { get; }

    /// <summary>
    /// The finally block clears the flag even when the save fails, so the toolbar enables again.
    /// </summary>
    private async Task<Unit> SaveWithBusyState(IProgress<ProgressReportModel> progress)
    {
        _isSaving.OnNext(true);

        try
        {
            return await Save(progress);
        }
        finally
        {
            _isSaving.OnNext(false);
        }
    }

    /// <summary>
    /// Stops quietly when no file is selected or when protected-file preparation refuses. The
    /// drawing then runs as a SaveEdits history step. Afterwards a Complete report is sent whose
    /// increment is the file count, for example 4 of 4.
    /// </summary>
    private async Task<Unit> Save(IProgress<ProgressReportModel> progress)
    {
        if (!await CheckHasSelectedFiles())
            return Unit.Default;

        if (!await PrepareProtectedFilesAsync(FilesContext.Files.Where(f => f.IsSelected)))
            return Unit.Default;

        await ExecuteStepWithErrorHandling(HistoryDescription.SaveEdits, () => SaveImpl(progress));

        ProgressReportModel finalReport = InitialiseReport();
        finalReport.CurrentStage = "Complete";
        finalReport.ProgressIncrement = FilesContext.Files.Count;
        progress.Report(finalReport);

        await Task.Delay(10);

        return Unit.Default;
    }

    private async Task SaveImpl(IProgress<ProgressReportModel> progress)
    {
        // Keyed by reference so that distinct file objects never merge; DrawCanvasObjectsToFiles
        // fills it as it goes, so it holds partial results if drawing fails.
        var drawn = new Dictionary<IFile, Drawn>(ReferenceEqualityComparer.Instance);
        // Taken before drawing, so the messages report the hidden ids as they were before the
        // save.
        var hiddenBefore = FilesContext.Files.ToDictionary<FileModel, IFile, IReadOnlyCollection<Guid>>(
            file => file, file => FilesContext.CanvasContext.HiddenObjectIdsFor(file),
            ReferenceEqualityComparer.Instance);

        try
        {
            await _pdfService.DrawCanvasObjectsToFiles(
                FilesContext.Files, EditorViewModel.CanvasObjectModels, progress,
                EditorViewModel.RecoveredObjectIds, drawn);
        }
        catch
        {
            // Files drawn before the failure still keep their objects and are announced; the
            // exception is then rethrown for the step's error handling.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                EditorViewModel.KeepSavedObjects(drawn);
                SayObjectsSaved(drawn, hiddenBefore);
            });

            throw;
        }

        // If not every object was kept, the editor's unsaved canvas objects and its recovered ids
        // are dropped, and all files are recovered again from their content.
        if (!await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var keptAll = EditorViewModel.KeepSavedObjects(drawn);
            SayObjectsSaved(drawn, hiddenBefore);

            if (!keptAll)
            {
                EditorViewModel.DeleteCanvasObjects();
                EditorViewModel.ForgetRecoveredObjects();
            }

            return keptAll;
        }))
        {
            await RecoverSavedObjectsAsync(FilesContext.Files.ToList());
        }

        // Marked saved last, after any recovery again has finished.
        await Dispatcher.UIThread.InvokeAsync(EditorViewModel.MarkSaved);
    }

    /// <summary>
    /// Tells, for each file its drawn objects were kept in, which objects were hidden before the save.
    /// </summary>
    private static void SayObjectsSaved(
        IReadOnlyDictionary<IFile, Drawn> drawn,
        IReadOnlyDictionary<IFile, IReadOnlyCollection<Guid>> hiddenBefore)
    {
        // Only files whose Kept is true are announced; a file not present in Files when the save
        // began gets null for its hidden ids.
        foreach (var (file, _) in drawn.Where(d => d.Value.Kept).ToList())
            MessageBus.Current.SendMessage(new ObjectsSavedIntoFilePayload(
                file.FullFileName, hiddenBefore.GetValueOrDefault(file)), "ObjectsSavedIntoFile");
    }

}
