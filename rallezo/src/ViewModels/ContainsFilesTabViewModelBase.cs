/*
 * Gives file-list tabs shared commands and guarded ways to run work. The constructor builds
 * ReactiveCommands whose enabled state follows observables on the files context, so page and file
 * navigation turn off when there is nothing to move to. Each change to the file list goes through
 * ChangeListAsync, which waits for the history context and wraps the change in one history step.
 * Removals then send the removed paths when the list is shared. Longer actions use the
 * ExecuteFunction helpers, which on macOS first offer to fix permission bits, run the work off the
 * UI thread, turn any exception into a logged, translated error dialog, and report details that
 * were not saved.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Logging;
using Avalonia.Threading;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.Logging;
using rallezo.Context;
using rallezo.Lang;
using rallezo.Context.History;
using rallezo.Interactions;
using rallezo.Services;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Helpers;
using rallezo.Services.Metadata;
using rallezo.Services.Pdf;
using rallezo.Utilities;
using ReactiveUI;
using FileNotFoundException = System.IO.FileNotFoundException;

namespace rallezo.ViewModels;

/// <summary>
/// Base for tabs that show and edit a file list. The list, the displayed file and the page position
/// live in the files context; this class holds only the checked-file collection and the
/// delete-enabled flag.
/// </summary>
public class ContainsFilesTabViewModelBase :
    TabViewModelBase,
    IContainsFiles,
    IReorderableItems
{
    protected readonly ILogger<ContainsFilesTabViewModelBase> _logger;
    private readonly ProtectedFileGate _protectedFileGate;
    protected IFilesContext _filesContext;
    /// <summary>
    /// Files the view marks as selected; DeleteSelectedFile removes these, whereas ClearFiles and
    /// CheckHasSelectedFiles go by each file's IsSelected flag instead.
    /// </summary>
    public ObservableCollection<FileModel> SelectedFiles { get; } = [];
    /// <summary>
    /// Starts true, so the delete-selected command is enabled until something sets it false; the
    /// command watches it through WhenAnyValue.
    /// </summary>
    private bool _canDeleteSelectedFile = true;

    public ContainsFilesTabViewModelBase(
        IFilesContext filesContext,
        ILogger<ContainsFilesTabViewModelBase> logger,
        TranslationSource translationSource,
        ProtectedFileGate protectedFileGate,
        string headerPropertyName,
        string toolTipPropertyName
        )
        : base(translationSource, headerPropertyName, toolTipPropertyName)
    {
        _logger = logger;
        _protectedFileGate = protectedFileGate;
        _filesContext = filesContext;
        // Each removal command goes through ChangeListAsync, so the removal is recorded as one
        // undoable step under the RemoveFiles description.
        DeleteFileCommand = ReactiveCommand.CreateFromTask<FileModel>(file => ChangeListAsync(
            HistoryDescription.RemoveFiles,
            () => DeleteFile(file)
        ));
        DeleteSelectedFileCommand = ReactiveCommand.CreateFromTask(
            () => ChangeListAsync(
                HistoryDescription.RemoveFiles,
                DeleteSelectedFile
            ),
            this.WhenAnyValue(vm => vm.CanDeleteSelectedFile)
        );
        // Enabled while the files context reports files; the command can still do nothing when no
        // file is checked.
        ClearFilesCommand = ReactiveCommand.CreateFromTask(
            () => ChangeListAsync(
                HistoryDescription.RemoveFiles,
                ClearFiles
            ),
            FilesContext.HasFilesObservable
        );
        SelectAllCommand = ReactiveCommand.Create<bool>(SelectAll);
        NextPageCommand = ReactiveCommand.Create(NextPage, FilesContext.CanMoveNextObservable);
        PreviousPageCommand = ReactiveCommand.Create(PreviousPage, FilesContext.CanMovePreviousObservable);
        // First and last page reuse the previous and next enablement, so jumping to page 1 is
        // possible exactly when stepping back is. GoToPageNumber clamps int.MaxValue down to the
        // selected file's last page.
        FirstPageCommand = ReactiveCommand.Create(() => GoToPageNumber(1), FilesContext.CanMovePreviousObservable);
        LastPageCommand = ReactiveCommand.Create(() => GoToPageNumber(int.MaxValue), FilesContext.CanMoveNextObservable);
        // File stepping is enabled whenever the list has files; StepFile clamps at the ends, so
        // next on the last file keeps it displayed.
        NextFileCommand = ReactiveCommand.Create(() => StepFile(1), FilesContext.HasFilesObservable);
        PreviousFileCommand = ReactiveCommand.Create(() => StepFile(-1), FilesContext.HasFilesObservable);
    }

    public IFilesContext FilesContext => _filesContext;

    /// <summary>
    /// Virtual so a derived tab can record its steps in another history; each step helper reads it
    /// once per call.
    /// </summary>
    public virtual IHistoryContext History => FilesContext.HistoryContext;

    public bool CanDeleteSelectedFile
    {
        get => _canDeleteSelectedFile;
        // Notifies only when the value differs, which makes the delete-selected command re-read
        // its can-execute state.
        set => this.RaiseAndSetIfChanged(ref _canDeleteSelectedFile, value);
    }


    /// <summary>
    /// Deletes the file on which this command was called
    /// </summary>
    public ICommand DeleteFileCommand { get; set; }

    /// <summary>
    /// Removes exactly the given instance and sends its path in a one-item list, the same shape
    /// that bulk removals use.
    /// </summary>
    private void DeleteFile(FileModel fileToDelete)
    {
        List<string> fullFileNames = [fileToDelete.FullFileName];
        FilesContext.Files.Remove(fileToDelete);
        SendFilesRemoved(fullFileNames);
    }

    /// <summary>
    /// True when this tab uses the app-wide shared file list; false for an independent page with its own file list.
    /// </summary>
    private bool SharesFileList => FilesContext is not FilesContext { IsIndependent: true };

    /// <summary>
    /// Tells other tabs that files were removed from the shared file list, so they drop this list before it is used again.
    /// Does nothing on independent pages.
    /// </summary>
    private void SendFilesRemoved(List<string> fullFileNames)
    {
        if (SharesFileList)
        {
            UiMessages.Send(fullFileNames, "FilesRemoved");
        }
    }

    /// <summary>
    /// Deletes the selected files
    /// </summary>
    public ICommand DeleteSelectedFileCommand { get; }

    /// <summary>
    /// Checked files take priority even when the displayed file is not among them; the displayed
    /// file is used only when nothing is checked. The spread copy gives a fixed list to remove from
    /// and to report.
    /// </summary>
    private void DeleteSelectedFile()
    {
        // If no files has been checked, delete the currently displayed file
        List<FileModel> filesToDelete = SelectedFiles.Count <= 0 && FilesContext.SelectedFile is not null
            ? [FilesContext.SelectedFile]
            : [.. SelectedFiles];

        if (filesToDelete.Count == 0)
        {
            // No files to delete so return
            return;
        }

        foreach (FileModel fileToDelete in filesToDelete)
        {
            FilesContext.Files.Remove(fileToDelete);
        }
        SendFilesRemoved(filesToDelete.Select(f => f.FullFileName).ToList());
        // Cleared in every case, including when the displayed file was not removed, so no file is
        // shown until one is chosen again.
        FilesContext.SelectedFile = null;
    }

    /// <summary>
    /// Called with the new order of indices. PageMoves.SinglePageMoves turns that order into single
    /// moves applied one after another, so bound views get move notifications rather than a reset.
    /// The returned task is not awaited; a fault is only logged.
    /// </summary>
    public void ReorderItems(int[] newIndices)
    {
        // Reordering is dropped, not queued, while history reports busy.
        if (!CanReorderItems)
        {
            return;
        }

        ChangeListAsync(
            HistoryDescription.ReorderFiles,
            () =>
            {
                foreach ((int oldIndex, int newIndex) in PageMoves.SinglePageMoves(newIndices))
                {
                    FilesContext.Files.Move(oldIndex, newIndex);
                }
            }
        ).ContinueWith(
            t => _logger.LogError(t.Exception, "Reordering the files failed"),
            TaskContinuationOptions.OnlyOnFaulted
        );
    }

    public bool CanReorderItems => !History.IsBusy;

    /// <summary>
    /// Runs a change of the file list as one history step.
    /// </summary>
    protected async Task ChangeListAsync(HistoryDescription description, Action change)
    {
        // History is read once, so the wait, the step begin and the step end all use the same
        // context.
        IHistoryContext history = History;
        // Waits before beginning the step, so the change does not start while the history context
        // is busy.
        await history.WaitTillIdleAsync();
        // BeginStep may return null; the change still runs, but no step is ended.
        HistoryStepScope? stepScope = history.BeginStep(description);
        try
        {
            change();
        }
        finally
        {
            // Ending the step in finally closes it even when the change throws, before the
            // exception reaches the caller.
            await (stepScope?.EndAsync() ?? Task.CompletedTask);
        }
    }

    /// <summary>
    /// Removes the checked files from the file list
    /// </summary>
    public ICommand ClearFilesCommand { get; }

    /// <summary>
    /// Virtual so derived tabs can extend it. ToList takes a snapshot first, because removing items
    /// from the observable collection while enumerating it would throw.
    /// </summary>
    protected virtual void ClearFiles()
    {
        List<FileModel> filesToDelete = FilesContext.Files.Where(f => f.IsSelected).ToList();

        if (filesToDelete.Count == 0)
        {
            return; // No files to delete
        }
        foreach (FileModel fileToDelete in filesToDelete)
        {
            FilesContext.Files.Remove(fileToDelete);
        }

        SendFilesRemoved(filesToDelete.Select(f => f.FullFileName).ToList());
    }

    public ICommand SelectAllCommand { get; set; }

    /// <summary>
    /// Sets only the checkbox flag on every file; SelectedFiles is left as it is.
    /// </summary>
    private void SelectAll(bool isChecked)
    {
        foreach (FileModel fileModel in FilesContext.Files)
        {
            fileModel.IsSelected = isChecked;
        }
    }

    public ICommand NextFileCommand { get; }
    public ICommand PreviousFileCommand { get; }

    /// <summary>
    /// Step is 1 or -1. With files A, B and C and B displayed, a step of 1 picks C, and another
    /// step of 1 stays at C because the index is clamped to 2. When nothing is displayed, or the
    /// displayed file is not in the list, IndexOf gives -1 and the first file is chosen whatever
    /// the step.
    /// </summary>
    private void StepFile(int step)
    {
        ObservableCollection<FileModel> files = FilesContext.Files;
        if (files.Count == 0)
        {
            return;
        }

        int index = FilesContext.SelectedFile is { } current ? files.IndexOf(current) : -1;
        FilesContext.SelectedFile = index < 0
            ? files[0]
            : files[Math.Clamp(index + step, 0, files.Count - 1)];
    }

    /// <summary>
    /// Command for next page. This command is updated by the threshold of certain pages.
    /// </summary>
    public ICommand NextPageCommand { get; set; }
    /// <summary>
    /// Compares the one-based PageNumber with NumPages before raising the zero-based PageIndex, so
    /// on page 3 of 3 nothing changes.
    /// </summary>
    private void NextPage()
    {
        if (FilesContext.SelectedFile == null)
        {
            return;
        }
        if (FilesContext.PageNumber < FilesContext.SelectedFile.NumPages)
        {
            FilesContext.PageIndex++;
        }
    }

    /// <summary>
    /// Jumps straight to the first page of the selected file.
    /// </summary>
    public ICommand FirstPageCommand { get; }

    /// <summary>
    /// Jumps straight to the last page of the selected file.
    /// </summary>
    public ICommand LastPageCommand { get; }

    /// <summary>
    /// Shows the given page of the selected file, kept within the file's pages.
    /// </summary>
    public void GoToPageNumber(int pageNumber)
    {
        FileModel? file = FilesContext.SelectedFile;
        if (file is null || file.NumPages <= 0)
        {
            return;
        }
        // A pageNumber of int.MaxValue on a 12-page file clamps to 12 and sets PageIndex to 11; 0
        // or less clamps to 1 and sets PageIndex to 0. The NumPages check above keeps Math.Clamp
        // from getting a max below its min, which would throw.
        FilesContext.PageIndex = Math.Clamp(pageNumber, 1, file.NumPages) - 1;
    }

    /// <summary>
    /// Command for previous page. This command is updated by the threshold of certain pages.
    /// </summary>
    public ICommand PreviousPageCommand { get; set; }
    /// <summary>
    /// Stops at page 1, so this command never moves PageIndex below 0.
    /// </summary>
    private void PreviousPage()
    {
        if (FilesContext.SelectedFile == null)
        {
            return;
        }

        if (FilesContext.PageNumber > 1)
        {
            FilesContext.PageIndex--;
        }
    }

    /// <summary>
    /// Ensures protected files are copied only where copy belongs; the returned <c>false</c> means stop this action.
    /// </summary>
    protected async Task<bool> PrepareProtectedFilesAsync(IEnumerable<IFile> files)
    {
        // ToList hands the gate a snapshot. A thrown exception is shown like one from any other
        // action and becomes false, so callers only need to check the result.
        try
        {
            return await _protectedFileGate.PrepareToChangeAsync(files.ToList());
        }
        catch (Exception ex)
        {
            await HandleExecutionException(ex);
            return false;
        }
    }

    /// <summary>
    /// For an action that changes one or more files: keeps the file list idle, records one recordable version in history,
    /// shows errors same way as plain actions.
    /// </summary>
    public Task<bool> ExecuteStepWithErrorHandling(
        HistoryDescription description,
        Action function
        )
    {
        // Wraps the synchronous action as a completed task so both overloads share one path; the
        // action still runs on a pool thread.
        return ExecuteStepWithErrorHandling(
            description,
            () =>
            {
                function();
                return Task.CompletedTask;
            }
        );
    }

    /// <summary>
    /// For an action that changes one or more files: keeps the file list idle, records one recordable version in history,
    /// shows errors same way as plain actions.
    /// </summary>
    public async Task<bool> ExecuteStepWithErrorHandling(
        HistoryDescription description,
        Func<Task> function
        )
    {
        IHistoryContext history = History;
        await history.WaitTillIdleAsync();
        using DetailsNotSavedOperation detailsNotSaved = DetailsNotSavedOperation.Begin();
        // The details-not-saved operation begins before the step, and its notice goes out only
        // after the step has ended. The inner ExecuteFunctionWithErrorHandling begins and reports
        // its own operation as well.
        HistoryStepScope? step = history.BeginStep(description);
        try
        {
            // Errors inside become false plus a dialog. The nested finally still sends the details
            // notice when ending the step throws.
            return await ExecuteFunctionWithErrorHandling(function);
        }
        finally
        {
            try
            {
                await (step?.EndAsync() ?? Task.CompletedTask);
            }
            finally
            {
                await Notifier.NotifyDetailsNotSaved(_translationSource, detailsNotSaved);
            }
        }
    }

    public Task<bool> ExecuteFunctionWithErrorHandling(
        Action function
        )
    {
        return ExecuteFunctionWithErrorHandling(() =>
        {
            function();
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Returns true only when the permission check passed and the function finished without
    /// throwing. It returns false when the user declined the macOS fix, a fix failed, or an
    /// exception was handled.
    /// </summary>
    public async Task<bool> ExecuteFunctionWithErrorHandling(
        Func<Task> function
        )
    {
        using DetailsNotSavedOperation detailsNotSaved = DetailsNotSavedOperation.Begin();
        bool executed;
        try
        {
            if (await TryEnsureUnixPermissionsIfApproved())
            {
                // Task.Run moves the work off the UI thread, and the function's own task is
                // awaited too, so executed is set only after it completes.
                await Task.Run(() => function());
                executed = true;
            }
            else
            {
                executed = false;
            }
        }
        catch (Exception ex)
        {
            await HandleExecutionException(ex);
            executed = false;
        }
        finally
        {
            await Notifier.NotifyDetailsNotSaved(_translationSource, detailsNotSaved);
        }
        return executed;
    }

    public async Task<T> ExecuteFunctionWithErrorHandling<T>(
        Func<Task<T>> function)
    {
        using DetailsNotSavedOperation detailsNotSaved = DetailsNotSavedOperation.Begin();
        // Stays default when permissions were declined or the function threw, so a default result
        // comes back both when the function returns it and when the work did not run or failed.
        T result = default!;
        try
        {
            if (await TryEnsureUnixPermissionsIfApproved())
            {
                result = await Task.Run(() => function());
            }
        }
        catch (Exception ex)
        {
            await HandleExecutionException(ex);
        }
        finally
        {
            await Notifier.NotifyDetailsNotSaved(_translationSource, detailsNotSaved);
        }
        return result;
    }

    protected async Task ExecuteUiFunctionWithErrorHandling(Func<Task> function)
    {
        // Off the UI thread, the method calls itself again on the UI thread. InvokeAsync waits
        // only for the lambda, which returns once the inner call reaches its first await, so the
        // inner task is kept and awaited separately to wait for the whole run.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // run on the UI thread and wait until the whole run has finished
            Task? execution = Task.CompletedTask;
            await Dispatcher.UIThread.InvokeAsync(() => execution = ExecuteUiFunctionWithErrorHandling(function));
            await execution;
            return;
        }

        using DetailsNotSavedOperation detailsNotSaved = DetailsNotSavedOperation.Begin();
        try
        {
            await function();
        }
        catch (Exception ex)
        {
            await HandleExecutionException(ex);
        }
        finally
        {
            await Notifier.NotifyDetailsNotSaved(_translationSource, detailsNotSaved);
        }
    }

    private async Task<bool> TryEnsureUnixPermissionsIfApproved()
    {
        // Other systems skip the check and always let the action run.
        if (!OperatingSystem.IsMacOS())
        {
            return true;
        }

        // Checks every path in the list, not just the ones the action touches; Distinct keeps
        // duplicates from being checked twice.
        List<string> filePaths = GetFilePaths().Distinct().ToList();
        if (filePaths.Count == 0)
        {
            return true;
        }

        List<string> filesNeedingFix = filePaths.Where(MacFileWriteHelper.NeedsUnixPermissionFixForEditing).ToList();
        if (filesNeedingFix.Count == 0)
        {
            return true;
        }

        // Any answer other than the primary button, including closing the dialog, cancels the
        // action.
        if (await Notifier.NotifyConfirm(
                _translationSource,
                _translationSource["FixMacOsFilePermissionsMessage"],
                _translationSource["FixMacOsFilePermissionsTitle"]) != FAContentDialogResult.Primary)
        {
            return false;
        }

        foreach (string path in filesNeedingFix)
        {
            // Stops at the first path that cannot be fixed; paths fixed before it keep their new
            // bits.
            if (!MacFileWriteHelper.TryFixUnixBitsForEditing(path))
            {
                return false;
            }
        }
        return true;
    }

    private IEnumerable<string> GetFilePaths()
    {
        return FilesContext.Files
            .Where(f => !string.IsNullOrWhiteSpace(f.FullFileName))
            .Select(f => f.FullFileName);
    }

    /// <summary>
    /// Case order matters: FileNotFoundException derives from IOException, so it must come first to
    /// get its own message. Each case logs at a level chosen for that exception and shows a
    /// translated hint; anything unmatched is logged as an error.
    /// </summary>
    protected async Task HandleExecutionException(Exception ex)
    {
        switch (ex)
        {
            case FileNotFoundException fnfEx:
                _logger.Log(FileProblems.LevelFor(fnfEx), fnfEx, null);
                await Notifier.NotifyGenericErrors(_translationSource, fnfEx, _translationSource["FileNotFound"]);
                break;
            case IOException ioEx:
                _logger.Log(FileProblems.LevelFor(ioEx), ioEx, null);
                await Notifier.NotifyGenericErrors(
                    _translationSource,
                    ioEx,
                    _translationSource["FileInUseOrPathIssue"]
                );
                break;
            case LockedFileException lockedEx:
                _logger.Log(FileProblems.LevelFor(lockedEx), lockedEx, null);
                await Notifier.NotifyGenericErrors(_translationSource, lockedEx, Notifier.LockedText(_translationSource, lockedEx));
                break;
            case UnauthorizedAccessException unAuthEx:
                _logger.Log(FileProblems.LevelFor(unAuthEx), unAuthEx, null);
                await Notifier.NotifyGenericErrors(_translationSource, unAuthEx, _translationSource["FileInUseOrPermissionIssue"]);
                break;
            case ServiceException serviceEx:
                // ServiceException carries its own level, and no extra translated text is passed
                // for it.
                _logger.Log(serviceEx.Level.ToLogLevel(), serviceEx, null);
                await Notifier.NotifyGenericErrors(_translationSource, serviceEx);
                break;
            default:
                _logger.LogError(ex, null);
                await Notifier.NotifyGenericErrors(_translationSource, ex);
                break;
        }
    }

    /// <summary>
    /// Uses the IsSelected flags like ClearFiles does. When none is set, it shows an error dialog
    /// asking for ticked files and returns false once the dialog is closed.
    /// </summary>
    protected async Task<bool> CheckHasSelectedFiles()
    {
        if (FilesContext.Files.Any(f => f.IsSelected))
        {
            return true;
        }

        await Interactions.Interactions.ShowContentDialog.Handle(
            ContentDialogParamsModel<string>.Error(
                _translationSource,
                _translationSource["SelectFilesWithCheckBoxes"],
                _translationSource["NoFilesSelected"]
            )
        );
        return false;
    }

    /// <summary>
    /// Opens the file for writing and closes it at once, so an access problem throws here, before
    /// the work starts; the exception passes to the caller.
    /// </summary>
    protected void EnsureFileWriteAccess(IFile fileModel)
    {
        using (FileAccessRetry.OpenToWrite(fileModel.FullFileName))
        {
        }
    }
}
