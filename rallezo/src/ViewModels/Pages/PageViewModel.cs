/*
 * Renders one PDF page to a bitmap and publishes it for display. LoadImageCommand runs
 * LoadImageAsync, which calls the rendering service on the thread pool. Each result goes to Image
 * on the main-thread scheduler, and is also kept in _drawnImage so that Dispose can hand it to
 * deferred release; a newer result hands the one it replaces to deferred release. Failures
 * during draw-ahead are swallowed and flagged. Any other failure reaches ThrownExceptions, where
 * the missing-file notifier may claim it before it is logged and shown as a translated error.
 */
using Avalonia.Media.Imaging;
using Microsoft.Extensions.Logging;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Pdf;
using rallezo.Utilities;
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace rallezo.ViewModels.Pages;

/// <summary>
///     Hosts a single PDF page, managing image loading and notifying when loaded.
/// </summary>
public class PageViewModel : ReactiveObject, IDisposable
{
    private IFile _fileModel;

    private PageModel _pageModel;
    private int _pageIndex;
    private readonly ObservableAsPropertyHelper<Bitmap> _image;
    // Both are guarded by _gate: _isDisposed ensures Dispose-vs-publish atomicity, and
    // _drawnImage is the page's own copy, released on Dispose or when a newer render replaces it.
    private readonly object _gate = new();
    private bool _isDisposed;
    private Bitmap _drawnImage;
    private readonly IPdfRenderingService _renderingService;
    private readonly ILogger<PageViewModel> _logger;
    private readonly TranslationSource _translationSource;
    private readonly MissingFileNotifier _missingFileNotifier;
    /// <summary>
    /// LoadImageAsync's exception filter reads this after awaiting on the thread pool, so volatile
    /// keeps that read current with writes made on other threads.
    /// </summary>
    private volatile bool _isDrawnAhead;
    private volatile bool _failedWhileDrawnAhead;

    public PageViewModel(IPdfRenderingService renderingService, Microsoft.Extensions.Logging.ILogger<PageViewModel> logger,
        IFile fileModel, PageModelWithIndex pageModelWithIndex, TranslationSource translationSource,
        MissingFileNotifier missingFileNotifier)
    {
        _renderingService = renderingService;
        _logger = logger;

        _fileModel = fileModel;
        _pageModel = pageModelWithIndex.PageModel;
        _pageIndex = pageModelWithIndex.PageIndex;

        _translationSource = translationSource;
        _missingFileNotifier = missingFileNotifier;

        LoadImageCommand = ReactiveCommand.CreateFromTask((PageImageRequest request) => LoadImageAsync(request));
        // Image always holds the latest command result, delivered on the main thread, and is null
        // when the render produced no stream.
        _image = LoadImageCommand.ToProperty(this, x => x.Image, scheduler: RxSchedulers.MainThreadScheduler);
        // Each result is recorded under the lock so it cannot slip in after Dispose has already
        // taken and released _drawnImage.
        LoadImageCommand.Subscribe(image =>
        {
            bool disposed;
            Bitmap? replaced = null;
            lock (_gate)
            {
                disposed = _isDisposed;
                if (!disposed)
                {
                    replaced = _drawnImage;
                    _drawnImage = image;
                }
            }

            // A render that finished after Dispose must not leak its handle.
            if (disposed)
                BitmapRelease.Later(image);
            // Nor may the bitmap of an earlier render; the deferred release frees it only after
            // Image has moved on to this result.
            else if (!ReferenceEquals(replaced, image))
                BitmapRelease.Later(replaced);
        });
        // When the missing-file notifier returns true, the error counts as handled and is neither
        // logged nor shown. Otherwise the inner exception, when there is one, supplies the error
        // detail.
        LoadImageCommand.ThrownExceptions.Subscribe(async void (ex) =>
        {
            if (await missingFileNotifier.HandleAsync(FileModel, ex))
                return;

            _logger.LogError(ex, "An error occurred while loading a page.");
            await Notifier.NotifyGenericErrors(
                _translationSource,
                (ex.InnerException ?? ex),
                _translationSource["ErrorLoadingPage"]);
        });
    }

    /// <summary>
    /// Starts rendering for the supplied scale. Errors are handled by the load command pipeline.
    /// </summary>
    public void StartImageRender(double scale)
    {
        // Execute is cold, so subscribing is what starts the render. The empty error handler stops
        // a failure from being rethrown here, because ThrownExceptions already reports it.
        LoadImageCommand.Execute((PageImageRequest)scale).Subscribe(_ => { }, _ => { });
    }

    /// <summary>
    /// True while this page is being drawn ahead of navigation rather than shown as the
    /// current page. A render that fails then surfaces at first display, not now.
    /// </summary>
    public bool IsDrawnAhead
    {
        get => _isDrawnAhead;
        set => _isDrawnAhead = value;
    }

    /// <summary>
    /// Set when a draw-ahead attempt failed, so the page re-attempts the render when it
    /// is finally displayed instead of showing a permanently blank page.
    /// </summary>
    public bool FailedWhileDrawnAhead => _failedWhileDrawnAhead;

    /// <summary>
    /// Command for loading the page image.
    /// </summary>
    public ReactiveCommand<PageImageRequest, Bitmap> LoadImageCommand { get; }

    private async Task<Bitmap?> LoadImageAsync(PageImageRequest request)
    {
        // Offload the render so it never runs on the UI thread.
        try
        {
            // ConfigureAwait(false) keeps the bitmap construction off the UI thread too, and await
            // using disposes the stream only after the Bitmap has read it.
            await using var stream = await Task.Run(
                    () => _renderingService.GetRenderedPage(FileModel, PageIndex, request.Scale, hiddenObjectIds: request.HiddenObjectIds))
                .ConfigureAwait(false);
            // A null stream yields a null result, which leaves Image null rather than raising an
            // error.
            return stream == null ? null : new Bitmap(stream);
        }
        catch (Exception ex) when (_isDrawnAhead)
        {
            // A page that merely isn't drawn yet may fail its draw-ahead.
            // Record it, so the page re-attempts the render when it is finally
            // displayed instead of showing a blank page.
            _failedWhileDrawnAhead = true;
            _logger.LogInformation(ex, "A page drawn ahead couldn't be drawn.");
            return null;
        }
    }

    public IFile FileModel => _fileModel;

    public PageModel PageModel => _pageModel;

    /// <summary>
    /// Being required, it is set by an object initializer after the constructor has copied the
    /// index from pageModelWithIndex, so the initializer's value wins. The change is raised for
    /// bindings.
    /// </summary>
    public required int PageIndex
    {
        get => _pageIndex;
        set => this.RaiseAndSetIfChanged(ref _pageIndex, value);
    }

    public Bitmap? Image => _image.Value;

    /// <summary>
    /// Identity, not equality, decides: a different instance for the same page gives false, as does
    /// a null image for the current page.
    /// </summary>
    public static bool IsToBeShown(Bitmap? image, PageViewModel page, PageViewModel current) => image != null && ReferenceEquals(page, current);

    /// <summary>
    /// After _isDisposed is set, later render results take the release path in the result
    /// subscription; a second call finds _drawnImage already null.
    /// </summary>
    public void Dispose()
    {
        Bitmap? drawn;
        lock (_gate)
        {
            _isDisposed = true;
            drawn = _drawnImage;
            _drawnImage = null;
        }

        // Release the bitmap deferred, so it is not freed under a use.
        BitmapRelease.Later(drawn);
    }
}
