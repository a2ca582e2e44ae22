/*
 * Combines the tick state, the file scope and the page selection into one yes-or-no for showing an
 * annotation on a page of a file, and leaves the page test to PagesToAddTo.
 */
using rallezo.Domain.Entities;

namespace rallezo.Services.Editor;

/// <summary>
/// Decides whether an annotation should be laid out on a given file's given page.
/// </summary>
public static class CanvasVisibility
{
    /// <summary>
    /// Whether an annotation should be laid out on a given file and page.
    /// </summary>
    /// <param name="fileScope">Which files the annotation is added to - every file, or just the one
    /// specified.</param>
    /// <param name="specifiedFullFileName">The one file the annotation is added to when it is not
    /// added to every file.</param>
    /// <param name="pagesToAddTo">Which pages of each such file the annotation is added to.</param>
    /// <param name="specifiedPageRange">The annotation's own page range text.</param>
    /// <param name="fullFileName">The file currently being considered.</param>
    /// <param name="pageNumber">The page of that file currently being considered.</param>
    /// <param name="numPages">How many pages the file currently being considered has.</param>
    /// <param name="isFileTicked">Whether the file is ticked - the annotation is not shown when it is
    /// not, even on a file and page that would otherwise show it.</param>
    public static bool IsVisibleOn(
        FileScope fileScope,
        string? specifiedFullFileName,
        PagesToAddTo pagesToAddTo,
        string? specifiedPageRange,
        string fullFileName,
        int pageNumber,
        int numPages,
        bool isFileTicked)
    {
        // An unticked file hides everything, so none of the other tests run.
        if (!isFileTicked)
        {
            return false;
        }

        // File names are compared with string equality, which is exact and case-sensitive. A scope
        // other than AllFiles or ThisFile never matches.
        var fileMatches = fileScope == FileScope.MultipleFiles
            || (fileScope == FileScope.SingleFile && specifiedFullFileName == fullFileName);

        // A null page range is passed on as an empty string, so IsVisibleOnPage always receives
        // text.
        return fileMatches
               && pagesToAddTo.IsVisibleOnPage(specifiedPageRange ?? string.Empty, pageNumber, numPages);
    }
}
