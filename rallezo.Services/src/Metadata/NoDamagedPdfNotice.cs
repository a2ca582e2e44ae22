/*
 * A damaged-PDF notice that does nothing, shared through Instance where no report of unread or
 * unsaved details is wanted.
 */
using rallezo.Services.FileNaming.Models;

namespace rallezo.Services.Metadata;

public sealed class NoDamagedPdfNotice : IDamagedPdfNotice
{
    public static readonly NoDamagedPdfNotice Instance = new();

    public void DetailsNotRead(IFile file)
    {
    }

    public void DetailsNotSaved(IFile file)
    {
    }
}
