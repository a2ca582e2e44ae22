/*
 * Shows a file together with a lazily rendered thumbnail of its first page. StartImageRender runs
 * LoadThumbnailCommand, which renders page 0 off the UI thread and wraps the result in a Bitmap.
 * The command's results feed Thumbnail, and its failures are logged and reported to the user.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Microsoft.Extensions.Logging;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Pdf;
using ReactiveUI;

namespace rallezo.ViewModels.FileNaming;

public class FileViewModel : ReactiveObject
{
    private readonly IPdfRenderingService _renderingService;
    private readonly ILogger<FileViewModel> _logger;
    private readonly TranslationSource _translationSource;

    private IFile _fileModel;
    private readonly ObservableAsPropertyHelper<Bitmap?> _thumbnail;

    public FileViewModel(
        IPdfRenderingService renderingService,
        ILogger<FileViewModel> logger,
        IFile fileModel,
        TranslationSource translationSource)
    {
        _renderingService = renderingService;
        _logger = logger;
        _fileModel = fileModel;
        _translationSource = translationSource;

        LoadThumbnailCommand = ReactiveCommand.CreateFromTask(LoadThumbnailAsync);
        // Thumbnail updates are raised on the main thread scheduler, and the value stays null
        // until the first execution completes.
        _thumbnail = LoadThumbnailCommand.ToProperty(this, nameof(Thumbnail), scheduler: RxApp.MainThreadScheduler);
        // Handling ThrownExceptions here keeps command failures from reaching ReactiveUI's default
        // handler, which would rethrow them.
        LoadThumbnailCommand.ThrownExceptions.Subscribe(async ex =>
        {
            _logger.LogError(ex.InnerException ?? ex, "An error occurred while loading a page.");
            await Notifier.NotifyGenericErrors(_translationSource, ex, _translationSource["ErrorLoadingPage"]);
        });
    }

    public ReactiveCommand<Unit, Bitmap?> LoadThumbnailCommand { get; }

    private async Task<Bitmap?> LoadThumbnailAsync()
    {
        // The rendered page is disposed when the method returns, after the Bitmap has been built
        // from it.
        await using var t = await Task.Run(() => _renderingService.GetRenderedPage(FileModel, 0)).ConfigureAwait(false);

        if (t == null)
        {
            return null;
        }

        return new Bitmap(t);
    }

    public void StartImageRender()
    {
        // The empty error handler lets failures surface only through the ThrownExceptions
        // subscription.
        LoadThumbnailCommand.Execute().Subscribe(_ => { }, _ => { });
    }

    public IFile FileModel => _fileModel;

    /// <summary>
    /// This property will be null until <see cref="LoadThumbnailCommand"/> was executed.
    /// </summary>
    public Bitmap? Thumbnail => _thumbnail.Value;
}
