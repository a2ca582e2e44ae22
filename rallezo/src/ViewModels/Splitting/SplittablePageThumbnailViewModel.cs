/*
 * Adds a split mark to the base page thumbnail. The mark has a localized label and tooltip, and
 * its IsFirstPageOfFile flag notifies the owning file view model so that it recomputes its parts.
 */
using Microsoft.Extensions.Logging;
using rallezo.Lang;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Pdf;
using rallezo.Utilities;
using rallezo.ViewModels.Pagination;
using ReactiveUI;

namespace rallezo.ViewModels.Splitting;

public class SplittablePageThumbnailViewModel : PageThumbnailViewModel
{
    public SplittablePageThumbnailViewModel(
        IPdfRenderingService renderingService,
        ILogger<SplittablePageThumbnailViewModel> logger,
        IFile fileModel,
        PageModelWithIndex pageModelWithIndex,
        TranslationSource translationSource,
        MissingFileNotifier missingFileNotifier)
    : base(renderingService, logger, fileModel, pageModelWithIndex, translationSource, missingFileNotifier)
    {
        // The toggle is hidden only on the page at index 0.
        ShowFirstPageOfFileToggle = pageModelWithIndex.PageIndex > 0;
        // The index and the index plus one are formatted, so the page at index 3, the fourth page,
        // reads "3" and "4": in one-based numbering, the gap just before it.
        SplitToggleName = string.Format(translationSource["SplitBetweenPages"], pageModelWithIndex.PageIndex, pageModelWithIndex.PageIndex + 1);
        SplitToggleToolTip = string.Format(translationSource["SplitBetweenPagesToolTip"], pageModelWithIndex.PageIndex, pageModelWithIndex.PageIndex + 1);
    }

    public bool ShowFirstPageOfFileToggle { get; }

    public string SplitToggleName { get; }
    public string SplitToggleToolTip { get; }

    public bool IsFirstPageOfFile
    {
        get => _isFirstPageOfFile;
        set => this.RaiseAndSetIfChanged(ref _isFirstPageOfFile, value);
    }

    private bool _isFirstPageOfFile;
}
