/*
 * Immutable record of the selected file's Id, which may be null, and the page index.
 */
using System;

namespace rallezo.Context.History;

public sealed class FilesContextMemento
{
    public Guid? SelectedFileId { get; }
    public int PageIndex { get; }

    public FilesContextMemento(Guid? selectedFileId, int pageIndex)
    {
        SelectedFileId = selectedFileId;
        PageIndex = pageIndex;
    }
}
