/*
 * Holds one page of a file and renders it to a bitmap on request. StartImageRender runs
 * LoadImageCommand with a scale. The command renders on a thread-pool task through the rendering
 * service, and its result feeds the Image property on the main-thread scheduler. Failures from the
 * command are logged and reported through the notifier with a translated message.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Microsoft.Extensions.Logging;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Pdf;
using ReactiveUI;

namespace rallezo.ViewModels.Pages;

public partial class PageViewModel : ReactiveObject, IDisposable {
    private IFile _fileModel;
    private PageModel _pageModel;
    private int _pageIndex;
    private readonly IPdfRenderingService _renderingService;
    private readonly ILogger<PageViewModel> _logger;
    private readonly TranslationSource _translationSource;

    private readonly ObservableAsPropertyHelper<Bitmap?> _image;

    public PageViewModel(
        IPdfRenderingService renderingService,
        ILogger<PageViewModel> logger,
        IFile fileModel,
        PageModelWithIndex pageModelWithIndex,
        TranslationSource translationSource
    ) {
        _renderingService = renderingService;
        _logger = logger;
        _fileModel = fileModel;
        _pageModel = pageModelWithIndex.PageModel;
        _pageIndex = pageModelWithIndex.PageIndex;
        _translationSource = translationSource;

        LoadImageCommand = ReactiveCommand.CreateFromTask<double, Bitmap?>(LoadImageAsync);
        // ToProperty updates Image each time the command completes, so a later render at a new
        // scale replaces the shown bitmap.
        _image = LoadImageCommand
            .ToProperty(this, nameof(Image), scheduler: RxApp.MainThreadScheduler);

        LoadImageCommand.ThrownExceptions
            .Subscribe(async ex => {
                _logger.LogError(ex, "An error occurred while loading a page.");
                // The inner exception is reported when there is one, so a wrapped error shows its
                // cause; otherwise the exception itself is reported.
                await Notifier.NotifyGenericErrors(_translationSource, ex.InnerException ?? ex,
                    _translationSource["ErrorLoadingPage"]);
            });
    }

    public void StartImageRender(double scale) {
        // Subscribe is what starts the command. The bitmap reaches Image through the property
        // helper, not through this subscription.
        LoadImageCommand.Execute(scale).Subscribe();
    }

    public ReactiveCommand<double, Bitmap?> LoadImageCommand { get; }

    private async Task<Bitmap?> LoadImageAsync(double scale) {
        // Task.Run keeps rendering off the caller's thread. The stream is disposed once the bitmap
        // has been built from it.
        await using var stream = await Task.Run(() => _renderingService.GetRenderedPage(
                FileModel,
                PageIndex,
                scale,
                true
            )
        ).ConfigureAwait(false);

        // A null stream from the service gives a null Image rather than an error.
        if (stream is null) return null;
        return new Bitmap(stream);
    }

    public IFile FileModel => _fileModel;

    public PageModel PageModel => _pageModel;

    /// <summary>
    /// Setting this raises a change notification, while FileModel and PageModel stay fixed after
    /// construction.
    /// </summary>
    public required int PageIndex {
        get => _pageIndex;
        set => this.RaiseAndSetIfChanged(ref _pageIndex, value);
    }

    public Bitmap? Image => _image.Value;

    public void Dispose() {
        Image?.Dispose();
    }
}
