using rallezo.Services.FileNaming.Models;

namespace rallezo.Services.Metadata;

/// <summary>
/// Tells the user that a PDF is damaged, so its details could not be read or saved.
/// </summary>
public interface IDamagedPdfNotice
{
    void DetailsNotRead(IFile file);

    void DetailsNotSaved(IFile file);
}
