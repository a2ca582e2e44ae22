/*
 * Renders a page image for one file model in the background and exposes it as a bindable bitmap.
 * StartImageRender runs LoadThumbnailCommand, whose result flows through ToProperty into
 * Thumbnail. Failures surface on ThrownExceptions, where a missing file is handled by the notifier
 * first, and any other error is logged and shown to the user as a generic error.
 */
using System.Reactive;
using System.Reactive.Linq;
using Avalonia.Media.Imaging;
using Microsoft.Extensions.Logging;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Pdf;
using rallezo.Utilities;
using ReactiveUI;
using IFileModel = rallezo.Services.FileNaming.Models.IFile;

namespace rallezo.ViewModels.FileNaming;

public class FileViewModel : ReactiveObject
{
    private readonly IPdfRenderingService _renderingService;
    private readonly ILogger<FileViewModel> _logger;
    private readonly TranslationSource _translationSource;
    private readonly MissingFileNotifier _missingFileNotifier;
    private IFileModel _fileModel;
    private readonly ObservableAsPropertyHelper<Bitmap?> _thumbnail;

    public FileViewModel(
        IPdfRenderingService renderingService,
        ILogger<FileViewModel> logger,
        IFileModel fileModel,
        TranslationSource translationSource,
        MissingFileNotifier missingFileNotifier
    )
    {
        _renderingService = renderingService;
        _logger = logger;
        _fileModel = fileModel;
        _translationSource = translationSource;
        _missingFileNotifier = missingFileNotifier;
        LoadThumbnailCommand = ReactiveCommand.CreateFromTask<Bitmap?>(LoadThumbnailAsync);
        _thumbnail = LoadThumbnailCommand.ToProperty(this, nameof(Thumbnail));
        // The missing-file notifier gets first say. Only when it returns false is the error
        // logged, preferring the inner exception, and reported with the translated page-loading
        // message.
        LoadThumbnailCommand.ThrownExceptions.Subscribe(async void (ex) =>
        {
            if (await _missingFileNotifier.HandleAsync(FileModel, ex))
            {
                return;
            }
            _logger.LogError(ex.InnerException ?? ex, "An error occurred while loading a page.");
            await Notifier.NotifyGenericErrors(_translationSource, ex, _translationSource["ErrorLoadingPage"]);
        });
    }

    public ReactiveCommand<Unit, Bitmap?> LoadThumbnailCommand { get; }

    private async Task<Bitmap?> LoadThumbnailAsync()
    {
        // Rendering runs on the thread pool, and ConfigureAwait(false) keeps the continuation off
        // the UI thread. The stream is disposed once the Bitmap constructor has returned.
        await using Stream? bitmapStream =
            await Task.Run(() => _renderingService.GetRenderedPage(FileModel, 0)).ConfigureAwait(false);
        // A null stream leaves Thumbnail null rather than raising an error.
        if(bitmapStream is null)
        {
            return null;
        }
        return new Bitmap(bitmapStream);
    }

    /// <summary>
    /// Subscribing is what starts the command. The empty error handler stops a failure from
    /// throwing here, while ThrownExceptions still receives it.
    /// </summary>
    public void StartImageRender()
    {
        // this doesn't care about whether it succeeds/fails, so let it go.
        LoadThumbnailCommand.Execute().Subscribe(_ => { }, _ => { });
    }

    public IFileModel FileModel => _fileModel;

    public Bitmap? Thumbnail => _thumbnail.Value;
}
