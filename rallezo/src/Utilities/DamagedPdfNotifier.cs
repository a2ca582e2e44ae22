/*
 * Tells the user that a PDF is damaged, so its details could not be read or saved. The dialog is
 * titled with what could not be done and names the file; the event is also logged.
 */
using Microsoft.Extensions.Logging;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Metadata;

namespace rallezo.Utilities;

public class DamagedPdfNotifier : IDamagedPdfNotice
{
    private readonly TranslationSource _translationSource;
    private readonly ILogger<DamagedPdfNotifier> _logger;

    public DamagedPdfNotifier(TranslationSource translationSource, ILogger<DamagedPdfNotifier> logger)
    {
        _translationSource = translationSource;
        _logger = logger;
    }

    public void DetailsNotRead(IFile file) => Tell("DamagedPdfDetailsNotRead", file);

    public void DetailsNotSaved(IFile file) => Tell("DamagedPdfDetailsNotSaved", file);

    private void Tell(string key, IFile file)
    {
        _logger.LogWarning("{FullFileName} is damaged: {Key}", file.FullFileName, key);
        // Not awaited: the caller goes on while the dialog is on screen.
        _ = Notifier.NotifyError(_translationSource, file.FullFileName, _translationSource[key]);
    }
}
