/*
 * Base view model for tabs that show a list of files. It wires commands for removing files,
 * checking all boxes and paging through the selected file, and it wraps longer work in a
 * permission check and error handling. Each removal is announced on the ReactiveUI message bus
 * under "FilesRemoved" with the full paths that were taken out. Whether a command is enabled comes
 * from observables on the shared files context or from CanDeleteSelectedFile. On macOS, wrapped
 * work runs only after files with Unix permission problems are fixed with the user's consent, and
 * any exception from the work is logged and shown to the user by its type.
 */
using rallezo.Infrastructure.Extensions;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Microsoft.Extensions.Logging;
using rallezo.Context;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services;
using rallezo.Services.FileNaming.Models;
using ReactiveUI;
using System.Windows.Input;
using FluentAvalonia.UI.Controls;
using rallezo.Services.Helpers;

namespace rallezo.ViewModels;

public class ContainsFilesTabViewModelBase : TabViewModelBase, IContainsFiles
{
    protected readonly ILogger<ContainsFilesTabViewModelBase> _logger;
    protected IFilesContext _filesContext;
    private bool _canDeleteSelectedFile;

    public ContainsFilesTabViewModelBase(IFilesContext filesContext, ILogger<ContainsFilesTabViewModelBase> logger, TranslationSource translationSource,
        string headerPropertyName, string toolTipPropertyName) : base(translationSource, headerPropertyName, toolTipPropertyName)
    {
        _logger = logger;
        _filesContext = filesContext;

        DeleteFileCommand = ReactiveUI.ReactiveCommand.Create<FileModel>(DeleteFile);
        // This command is enabled only while CanDeleteSelectedFile is true, and nothing in this
        // class sets that property.
        DeleteSelectedFileCommand = ReactiveUI.ReactiveCommand.Create(DeleteSelectedFile, this.WhenAnyValue(vm => vm.CanDeleteSelectedFile));
        // The command is enabled while the context reports files, but ClearFiles removes only the
        // checked files, not every file.
        ClearFilesCommand = ReactiveUI.ReactiveCommand.Create(ClearFiles, FilesContext.HasFilesObservable);
        SelectAllCommand = ReactiveUI.ReactiveCommand.Create<bool>(SelectAll);
        // The context observables control whether paging is enabled, and NextPage and PreviousPage
        // also check the page bounds themselves.
        NextPageCommand = ReactiveUI.ReactiveCommand.Create(NextPage, FilesContext.CanMoveNextObservable);
        PreviousPageCommand = ReactiveUI.ReactiveCommand.Create(PreviousPage, FilesContext.CanMovePreviousObservable);
    }

    public IFilesContext FilesContext => _filesContext;

    public bool CanDeleteSelectedFile
    {
        get => _canDeleteSelectedFile;
        set => this.RaiseAndSetIfChanged(ref _canDeleteSelectedFile, value);
    }

    public ICommand DeleteFileCommand { get; set; }

    private void DeleteFile(FileModel fileToDelete)
    {
        // The path is captured before removal so the broadcast can still name the file once it is
        // gone from the collection.
        List<string> fileNames = new List<string>() { fileToDelete.FullFileName };
        FilesContext.Files.Remove(fileToDelete);
        ReactiveUI.MessageBus.Current.SendMessage(fileNames, "FilesRemoved");
    }

    public ICommand DeleteSelectedFileCommand { get; }

    private void DeleteSelectedFile()
    {
        if (FilesContext.SelectedFile == null) return;
        DeleteFile(FilesContext.SelectedFile);
        // DeleteFile has already removed the file, so the selection is cleared here so it no
        // longer points to a removed item.
        FilesContext.SelectedFile = null;
    }

    public ICommand ClearFilesCommand { get; }

    protected virtual void ClearFiles()
    {
        // Names are collected before RemoveAll, because the checked items are gone afterwards. If
        // nothing is checked, an empty list is still broadcast.
        List<string> fileNames = FilesContext.Files.Where(f => f.IsSelected).Select(f => f.FullFileName).ToList();
        FilesContext.Files.RemoveAll(f => f.IsSelected);
        ReactiveUI.MessageBus.Current.SendMessage(fileNames, "FilesRemoved");
    }

    public ICommand SelectAllCommand { get; set; }

    private void SelectAll(bool isChecked)
    {
        foreach (FileModel item in FilesContext.Files)
        {
            item.IsSelected = isChecked;
        }
    }

    public ICommand NextPageCommand { get; set; }

    private void NextPage()
    {
        if (FilesContext.SelectedFile == null) return;
        // PageNumber is checked against the page count while PageIndex is the value that moves.
        // For example, with NumPages 3 and PageNumber 3, nothing advances.
        if (FilesContext.PageNumber < FilesContext.SelectedFile.NumPages)
        {
            FilesContext.PageIndex += 1;
        }
    }

    public ICommand PreviousPageCommand { get; set; }

    private void PreviousPage()
    {
        if (FilesContext.SelectedFile == null) return;
        // Going back stops once PageNumber reaches 1.
        if (FilesContext.PageNumber > 1)
        {
            FilesContext.PageIndex -= 1;
        }
    }

    /// <summary>
    /// The action runs on the thread pool only after the permission check passes. Exceptions are
    /// reported to the user and are not rethrown, so callers cannot tell success from failure.
    /// </summary>
    public async Task ExecuteFunctionWithErrorHandling(Action function)
    {
        try
        {
            if (!await TryEnsureUnixPermissionsIfApproved())
            {
                return;
            }

            await Task.Run(() => function());
        }
        catch (Exception ex)
        {
            await HandleExecutionException(ex);
        }
    }

    public async Task ExecuteFunctionWithErrorHandling(Func<Task> function)
    {
        try
        {
            if (!await TryEnsureUnixPermissionsIfApproved())
            {
                return;
            }

            await Task.Run(() => function());
        }
        catch (Exception ex)
        {
            await HandleExecutionException(ex);
        }
    }

    /// <summary>
    /// This returns default when the user declines, when a permission fix fails or when an
    /// exception occurs, so callers cannot tell these cases apart from a real default result.
    /// </summary>
    public async Task<T?> ExecuteFunctionWithErrorHandling<T>(Func<Task<T>> function)
    {
        try
        {
            if (!await TryEnsureUnixPermissionsIfApproved())
            {
                return default;
            }

            return await Task.Run(() => function());
        }
        catch (Exception ex)
        {
            await HandleExecutionException(ex);
            return default;
        }
    }

    private async Task<bool> TryEnsureUnixPermissionsIfApproved()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return true;
        }

        // Distinct drops duplicate paths so that each file is checked, and possibly fixed, only
        // once.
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

        // A single confirmation covers every file that needs fixing. Any button other than the
        // primary one cancels the work.
        var result = await Notifier.NotifyConfirm(
            _translationSource,
            _translationSource["FixMacOsFilePermissionsMessage"],
            _translationSource["FixMacOsFilePermissionsTitle"]);

        if (result != ContentDialogResult.Primary)
        {
            return false;
        }

        foreach (string filePath in filesNeedingFix)
        {
            // The loop stops at the first file that cannot be fixed, and files fixed before it
            // keep their new permission bits.
            if (!MacFileWriteHelper.TryFixUnixBitsForEditing(filePath))
            {
                return false;
            }
        }

        return true;
    }

    private IEnumerable<string> GetFilePaths()
    {
        return FilesContext.Files.Where(f => !string.IsNullOrWhiteSpace(f.FullFileName))
            .Select(f => f.FullFileName);
    }

    private async Task HandleExecutionException(Exception ex)
    {
        // The case order matters, because FileNotFoundException derives from IOException. Listing
        // it first gives it its own message instead of the generic IO one.
        switch (ex)
        {
            // Log the error and notify the user
            // Check for file io exceptions
            // e.g., file not found, file in use, insufficient permissions etc
            case FileNotFoundException fileNotFoundException:
                _logger.LogError(fileNotFoundException, null);
                await Notifier.NotifyGenericErrors(_translationSource, fileNotFoundException,
                    _translationSource["FileNotFound"]);
                break;
            case IOException ioException:
                _logger.LogError(ioException, null);
                await Notifier.NotifyGenericErrors(_translationSource, ioException,
                    _translationSource["FileInUseOrPathIssue"]);
                break;
            case UnauthorizedAccessException unauthorizedAccessException:
                _logger.LogError(unauthorizedAccessException, null);
                await Notifier.NotifyGenericErrors(_translationSource, unauthorizedAccessException,
                    _translationSource["FileInUseOrPermissionIssue"]);
                break;
            case ServiceException serviceException:
                _logger.LogError(serviceException, null);
                await Notifier.NotifyGenericErrors(_translationSource, serviceException);
                break;
            default: // Not expected exceptions, log as error
                _logger.LogError(ex, null);
                await Notifier.NotifyGenericErrors(_translationSource, ex);
                break;
        }
    }

    protected async Task<bool> CheckHasSelectedFiles()
    {
        // When no box is checked, an error dialog asks the user to select files, and false tells
        // the caller to stop.
        if (!FilesContext.Files.Any(f => f.IsSelected))
        {
            var dialogParams = ContentDialogParamsModel<string>.Error(_translationSource,
                _translationSource["SelectFilesWithCheckBoxes"], _translationSource["NoFilesSelected"]);
            await Interactions.Interactions.ShowContentDialog.Handle(dialogParams);
            return false;
        }

        return true;
    }

    protected void EnsureFileWriteAccess(IFile fileModel)
    {
        // This throws if the file cannot be opened for writing, for example with
        // UnauthorizedAccessException. File.OpenWrite creates the file if it does not exist, and
        // the stream is closed straight away so no handle stays open.
        var fileStream = File.OpenWrite(fileModel.FullFileName);
        fileStream.Close();
    }
}
