/*
 * Deals with failures caused by a missing input file. HandleAsync finds a
 * FileMissingServiceException in the error chain and checks that it names the given file. It tells
 * the user once per path and offers to remove the matching entry from the shared files list. The
 * _reported set remembers told paths, and the collection handler forgets a path when that file is
 * added again, so a later failure is told anew. The dialog is injected as a delegate, and the
 * first constructor wires in the real one.
 */
using System.Collections.Specialized;
using Microsoft.Extensions.Logging;
using rallezo.Context;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services;
using rallezo.Services.Exceptions;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Helpers;
using rallezo.Services.History;
using FileModel = rallezo.Services.FileNaming.Models.FileModel;

namespace rallezo.Utilities;

/// <summary>
/// Tells the user that an input file wasn't found: that it was moved or deleted.
/// </summary>
/// <remarks>
/// The files listed on the application and the files being processed can be different instances (the view
/// model can build new file models as needed).
/// 
/// The process can keep testing the same file for validity over and over; the message is only said once per
/// file, until the file is added to the list again.
/// </remarks>
public class MissingFileNotifier
{
    private readonly IFilesContext _sharedFiles;
    private readonly ILogger<MissingFileNotifier> _logger;
    /// <summary>
    /// Paths already told about, compared case-insensitively. Always locked, because HandleAsync
    /// and the collection handler can run on different threads.
    /// </summary>
    private readonly HashSet<string> _reported = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Takes the file name and whether removal can be offered, and returns true when the user chose
    /// to remove the file.
    /// </summary>
    private readonly Func<string, bool, Task<bool>> _askToRemove;

    public MissingFileNotifier(IFilesContextFactory filesContextFactory, TranslationSource translationSource,
        ILogger<MissingFileNotifier> logger)
        : this(filesContextFactory.CreateShared(), logger,
            (fileName, canRemove) => AskToRemove(translationSource, fileName, canRemove))
    {
    }

    public MissingFileNotifier(IFilesContext sharedFiles, ILogger<MissingFileNotifier> logger,
        Func<string, bool, Task<bool>> askToRemove)
    {
        _sharedFiles = sharedFiles;
        _logger = logger;
        _askToRemove = askToRemove;
        // A file added to the list again loses its mark, so a later failure on the same path is
        // told again.
        _sharedFiles.Files.CollectionChanged += (_, e) =>
        {
            if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems is not null)
            {
                lock (_reported)
                {
                    foreach (IFile file in e.NewItems.OfType<IFile>())
                    {
                        _reported.Remove(file.FullFileName);
                    }
                }
            }
        };
    }

    /// <summary>
    /// Tells whether the error is about a missing input file; if it is, this tells the user the file moved or
    /// was deleted, and offers to remove it from the list (<paramref name="askAgain"/> asks again even when
    /// the file was already told about).
    /// </summary>
    public async Task<bool> HandleAsync(IFile file, Exception exception, bool askAgain = false)
    {
        FileMissingServiceException? missing = FindMissing(exception);
        if (missing is null)
        {
            return false;
        }

        // Returns true even when nothing is shown, because the error was still about a missing
        // file.
        if (!string.Equals(missing.FilePath, file.FullFileName, StringComparison.OrdinalIgnoreCase) ||
            AppFileChanges.WasMovedOrDeleted(missing.FilePath))
        {
            // a file that's not the one that was asked about, or one whose move or deletion is already
            // recorded; nothing to say or do.
            return true;
        }

        lock (_reported)
        {
            // Add returns false for a path already told. For example, a second failure on the same
            // path returns silently unless askAgain is set.
            if (!_reported.Add(missing.FilePath) && !askAgain)
            {
                return true;
            }
        }

        _logger.LogInformation("The file {FileName} has been moved or deleted.",
            Path.GetFileName(missing.FilePath));

        // Matches by reference first, then by path ignoring case. When nothing matches, the dialog
        // only offers OK and nothing is removed.
        FileModel? listed = _sharedFiles.Files.FirstOrDefault(f => f == file) ??
                            _sharedFiles.Files.FirstOrDefault(f =>
                                string.Equals(f.FullFileName, missing.FilePath, StringComparison.OrdinalIgnoreCase));
        bool remove = await _askToRemove(Path.GetFileName(missing.FilePath), listed is not null);
        if (remove && listed is not null)
        {
            lock (_reported)
            {
                // The mark is dropped because the file leaves the list, so nothing stale stays
                // recorded for that path.
                _reported.Remove(missing.FilePath);
            }

            _sharedFiles.Files.Remove(listed);
            // Clears the selection so it doesn't keep pointing at the removed entry.
            if (_sharedFiles.SelectedFile == listed)
            {
                _sharedFiles.SelectedFile = null;
            }

            UiMessages.Send(new List<string> { missing.FilePath }, "FilesRemoved");
        }

        return true;
    }

    /// <summary>
    /// Walks only the InnerException chain and returns the first match. The other inner exceptions
    /// of an AggregateException aren't searched.
    /// </summary>
    private static FileMissingServiceException? FindMissing(Exception? exception)
    {
        while (exception is not null)
        {
            if (exception is FileMissingServiceException missing)
            {
                return missing;
            }

            exception = exception.InnerException;
        }

        return null;
    }

    private static async Task<bool> AskToRemove(TranslationSource translationSource, string fileName, bool canRemove)
    {
        string message = translationSource.GetStringWithLiteralArguments("FileMovedOrDeleted", fileName);
        // With a listed file, the dialog offers Remove from list or Keep. Without one, it offers
        // only OK, which is the close button.
        ContentDialogParamsModel<string> content = canRemove
            ? new ContentDialogParamsModel<string>(translationSource, translationSource["FileMovedOrDeletedTitle"], message,
                true, false, FluentAvalonia.UI.Controls.FAContentDialogButton.Close,
                translationSource["RemoveFromList"], null, translationSource["Keep"], false, DialogType.Warning)
            : new ContentDialogParamsModel<string>(translationSource, translationSource["FileMovedOrDeletedTitle"], message,
                false, false, FluentAvalonia.UI.Controls.FAContentDialogButton.Close, null, null,
                translationSource["OK"], false, DialogType.Warning);
        FluentAvalonia.UI.Controls.FAContentDialogResult? result =
            await Interactions.Interactions.ShowContentDialog.Handle(content);
        // Only the primary button counts as yes. Keep, OK, closing the dialog or a null result all
        // give false.
        return result == FluentAvalonia.UI.Controls.FAContentDialogResult.Primary;
    }
}
