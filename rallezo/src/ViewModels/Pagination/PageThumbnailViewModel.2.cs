/*
 * Renders one PDF page into a bitmap thumbnail on demand and exposes it, along with a loading
 * flag, for binding. StartImageRender runs LoadThumbnailCommand, whose result replaces Thumbnail
 * and disposes the bitmap it replaced. Failures are logged and shown through Notifier instead of
 * reaching the caller, and IsLoading mirrors the command's execution state.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Microsoft.Extensions.Logging;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Pdf;
using ReactiveUI;

namespace rallezo.ViewModels.Pagination;

public class PageThumbnailViewModel : ReactiveObject, IDisposable
{
    private readonly IPdfRenderingService _renderingService;
    private readonly ILogger<PageThumbnailViewModel> _logger;
    private readonly TranslationSource _translationSource;
    private IFile _fileModel;
    private PageModel _pageModel;
    private int _pageIndex;
    protected Bitmap? _thumbnail;
    private readonly ObservableAsPropertyHelper<bool> _isLoading;

    public PageThumbnailViewModel(IPdfRenderingService renderingService, ILogger<PageThumbnailViewModel> logger,
        IFile fileModel, PageModelWithIndex pageModelWithIndex, TranslationSource translationSource)
    {
        _renderingService = renderingService;
        _logger = logger;
        _fileModel = fileModel;
        _pageModel = pageModelWithIndex.PageModel;
        _pageIndex = pageModelWithIndex.PageIndex;
        _translationSource = translationSource;

        LoadThumbnailCommand = ReactiveCommand.CreateFromTask(LoadThumbnailAsync);
        // Each successful load sets the new bitmap before disposing the old one, so bindings are
        // moved off the old image first. A load that returns the same instance leaves it
        // undisposed.
        LoadThumbnailCommand.Subscribe(thumbnail =>
        {
            var previous = Thumbnail;
            Thumbnail = thumbnail;
            if (!ReferenceEquals(previous, thumbnail))
                previous?.Dispose();
        });
        LoadThumbnailCommand.ThrownExceptions.Subscribe(async ex =>
        {
            _logger.LogError(ex, "An error occurred while loading a page.");
            // The inner exception, when present, is shown in preference to its wrapper.
            await Notifier.NotifyGenericErrors(
                _translationSource,
                ex.InnerException ?? ex,
                _translationSource["ErrorLoadingPage"]);
        });
        _isLoading = LoadThumbnailCommand.IsExecuting.ToProperty(this, x => x.IsLoading);
    }

    public void StartImageRender()
    {
        // Execute is cold in ReactiveUI, so the empty Subscribe is what starts the load; errors go
        // to ThrownExceptions rather than to this subscription.
        LoadThumbnailCommand.Execute(Unit.Default).Subscribe();
    }


    public ReactiveCommand<Unit, Bitmap?> LoadThumbnailCommand { get; }

    private async Task<Bitmap?> LoadThumbnailAsync()
    {
        // Rendering runs on the thread pool. The stream is disposed when the method returns, after
        // Bitmap has read it, and a null stream yields a null thumbnail.
        await using var stream = await Task.Run(() => _renderingService.GetRenderedPage(FileModel, PageIndex, 1d, true)).ConfigureAwait(false);
        return stream == null ? null : new Bitmap(stream);
    }

    public IFile FileModel => _fileModel;
    public PageModel PageModel => _pageModel;

    public int PageIndex
    {
        get => _pageIndex;
        set => this.RaiseAndSetIfChanged(ref _pageIndex, value);
    }

    public Bitmap? Thumbnail
    {
        get => _thumbnail;
        set => this.RaiseAndSetIfChanged(ref _thumbnail, value);
    }

    /// <summary>
    /// Disposes the current bitmap; a bitmap replaced by a later load was disposed on replacement.
    /// </summary>
    public virtual void Dispose()
    {
        Thumbnail?.Dispose();
    }

    public bool IsLoading => _isLoading.Value;
}
