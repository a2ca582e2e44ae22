/*
 * FileViewModel wraps one file and creates one SplittablePageThumbnailViewModel per page model,
 * giving each its zero-based position. It can start image rendering for all pages and disposes
 * every page when it is disposed itself. SplittablePageThumbnailViewModel adds the
 * IsFirstPageOfFile flag, whose true pages become the start indices used for splitting, and hides
 * the toggle on page 0.
 */
using Microsoft.Extensions.Logging;
using rallezo.Infrastructure.Extensions;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Pdf;
using rallezo.ViewModels.Pagination;

namespace rallezo.ViewModels.Splitting;

public class FileViewModel : ReactiveObject, IDisposable
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IFile _fileModel;
    private ObservableCollection<SplittablePageThumbnailViewModel> _pages;

    public FileViewModel(IFile fileModel, IServiceProvider serviceProvider)
    {
        _fileModel = fileModel;
        _serviceProvider = serviceProvider;

        // The page list is built once. Pages added to or removed from PageModels later do not
        // appear, and each index is the page's position in PageModels at construction time.
        _pages = fileModel
            .PageModels
            .Select((pm, index) => new PageModelWithIndex(pm, index))
            .Select(pm => ActivatorUtilities.CreateInstance<SplittablePageThumbnailViewModel>(
            serviceProvider,
            fileModel,
            pm))
            .ToObservableCollection();
    }

    public IFile File => _fileModel;
    public string FullFileName => _fileModel.FullFileName;

    public ObservableCollection<SplittablePageThumbnailViewModel> Pages => _pages;

    public void StartImagesRender()
    {
        foreach (var page in _pages)
        {
            page.StartImageRender();
        }
    }

    /// <summary>
    /// Runs when the mirrored file list removes this view model, and disposes each page's
    /// resources.
    /// </summary>
    public void Dispose()
    {
        foreach (var page in _pages)
        {
            page.Dispose();
        }
    }
}

public class SplittablePageThumbnailViewModel : PageThumbnailViewModel
{
    private bool _isFirstPageOfFile;

    public SplittablePageThumbnailViewModel(
        IPdfRenderingService renderingService,
        ILogger<SplittablePageThumbnailViewModel> logger,
        IFile fileModel,
        PageModelWithIndex pageModelWithIndex,
        TranslationSource translationSource)
        : base(renderingService, logger, fileModel, pageModelWithIndex, translationSource)
    {
        ShowFirstPageOfFileToggle = pageModelWithIndex.PageIndex > 0;// Don't need to show it for the first page, because it's obviously the first page of the file. 
    }

    public bool ShowFirstPageOfFileToggle { get; }
    /// <summary>
    /// Pages with this flag set are turned into start indices and passed to SplitFile.
    /// </summary>
    public bool IsFirstPageOfFile { get => _isFirstPageOfFile; set => this.RaiseAndSetIfChanged(ref _isFirstPageOfFile, value); }


    /// <summary>
    /// Nulling the thumbnail after disposing it means a second call finds nothing to dispose and
    /// does nothing.
    /// </summary>
    public override void Dispose()
    {
        Thumbnail?.Dispose();
        Thumbnail = null;
    }
}
