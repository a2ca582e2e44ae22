/*
 * Keeps a page thumbnail's list of canvas objects in step with the shared canvas context. A
 * finished thumbnail render, a page-change notice for this file, a change in the file's ticked
 * state and a ReloadOverlays call each copy the canvas objects on the main thread and pass them to
 * LoadOverlaysLater. That method records where the file and page sit. A background task then asks
 * the canvas thumbnail service for this page's objects and swaps them into OverlayCanvasObjects on
 * the UI thread. Dispose ends the subscriptions and disposes overlay items that are disposable.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using DynamicData;
using Microsoft.Extensions.Logging;
using rallezo.Context;
using rallezo.Context.Canvas;
using rallezo.Lang;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Pdf;
using rallezo.Utilities;
using rallezo.ViewModels.Editor;
using ReactiveUI;

namespace rallezo.ViewModels.Pagination;

public class PageThumbnailViewModelWithOverlays : PageThumbnailViewModel
{
    private readonly ICanvasThumbnailService _canvasThumbnailService;
    private readonly IFilesContext _filesContext;
    private readonly ILogger<PageThumbnailViewModel> _overlayLogger;
    private readonly IDisposable _pagesChanged;
    private readonly IDisposable _tickedChanged;
    private Task _overlayLoad = Task.CompletedTask;

    public PageThumbnailViewModelWithOverlays(
        IPdfRenderingService renderingService, ILogger<PageThumbnailViewModel> logger, IFile fileModel,
        PageModelWithIndex pageModelWithIndex, TranslationSource translationSource,
        MissingFileNotifier missingFileNotifier, ICanvasThumbnailService canvasThumbnailService,
        IFilesContext filesContext)
        : base(renderingService, logger, fileModel, pageModelWithIndex, translationSource, missingFileNotifier)
    {
        _canvasThumbnailService = canvasThumbnailService;
        _filesContext = filesContext;
        _overlayLogger = logger;

        // Runs whenever the executing flag is false, which is when a render has finished;
        // DistinctUntilChanged merges repeated false values so one render leads to one overlay
        // load.
        LoadThumbnailCommand.IsExecuting.DistinctUntilChanged().Where(isExecuting => !isExecuting)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(rendered =>
            {
                // ToArray gives the background task a fixed copy, so later edits to the live
                // collection can't change it mid-load.
                var overlaysCanvasObjects = _filesContext.CanvasContext.CanvasObjects.ToArray();
                LoadOverlaysLater(overlaysCanvasObjects);
            });

        // Only notices that carry this file's full name cause a reload.
        _pagesChanged = FilePageChangeNotices.On(MessageBus.Current).Where(fullFileName => fullFileName == FileModel.FullFileName)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(changed =>
            {
                var overlaysCanvasObjects = _filesContext.CanvasContext.CanvasObjects.ToArray();
                LoadOverlaysLater(overlaysCanvasObjects);
            });
        
        // Skip(1) drops the value WhenAnyValue sends on subscribe, so only real tick changes cause
        // a reload.
        _tickedChanged = this.WhenAnyValue(vm => vm.FileModel.IsSelected).Skip(1)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(ticked =>
            {
                var overlaysCanvasObjects = _filesContext.CanvasContext.CanvasObjects.ToArray();
                LoadOverlaysLater(overlaysCanvasObjects);
            });
    }

    public ObservableCollection<ICanvasObject> OverlayCanvasObjects { get; } = new();

    public override void ReloadOverlays()
    {
        var overlaysCanvasObjects = _filesContext.CanvasContext.CanvasObjects.ToArray();
        LoadOverlaysLater(overlaysCanvasObjects);
    }

    protected override IReadOnlyCollection<Guid> HiddenObjectIds => _filesContext.CanvasContext.HiddenObjectIdsFor(FileModel);
    
    /// <summary>
    /// Reads the positions on the caller's thread before the handoff, so the background work never
    /// touches the files list.
    /// </summary>
    private void LoadOverlaysLater(IReadOnlyList<ICanvasObject> canvasObjects)
    {
        var fileIndex = _filesContext.Files.IndexOf(FileModel);
        var filesCount = _filesContext.Files.Count;
        // PageIndex is zero-based, and the render context gets a one-based number: index 0 becomes
        // page 1.
        var pageIndex = PageIndex + 1;
        var numPages = FileModel.NumPages;

        // Nothing awaits this task, so LoadOverlaysAsync must catch its own errors.
        // Each load starts after the previous one has finished, so results are applied in order.
        _overlayLoad = _overlayLoad.ContinueWith(
            _ => LoadOverlaysAsync(canvasObjects, (fileIndex, filesCount, pageIndex, numPages)),
            TaskScheduler.Default).Unwrap();
    }

    private async Task LoadOverlaysAsync(IReadOnlyList<ICanvasObject> canvasObjects, (int file, int filesTotal, int page, int pagesTotal) place)
    {
        try
        {
            await LoadOverlaysCoreAsync(canvasObjects, place);
        }
        catch (Exception ex)
        {
            _overlayLogger.LogError(ex, "Could not show the canvas objects on a page thumbnail.");
        }
    }

    private async Task LoadOverlaysCoreAsync(IReadOnlyList<ICanvasObject> canvasObjects, (int file, int filesTotal, int page, int pagesTotal) place)
    {
        // Files that are not PDFFileModel keep whatever overlays they already had.
        if (FileModel is not PDFFileModel) return;

        var renderContext =
            new CanvasRenderContext(FileModel, place.file, place.filesTotal, place.page, place.pagesTotal, PageModel);
        var overlays = await _canvasThumbnailService.GetPageCanvasObjectsAsync(canvasObjects, renderContext);

        // The collection is shown in the UI, so it is changed on the UI thread. Clear followed by
        // AddRange replaces the whole list.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            OverlayCanvasObjects.Clear();
            OverlayCanvasObjects.AddRange(overlays);
        });
    }

    public override void Dispose()
    {
        base.Dispose();

        _pagesChanged.Dispose();
        _tickedChanged.Dispose();
        // Only overlay items that implement IDisposable are disposed.
        foreach (var overlayCanvasObject in OverlayCanvasObjects.OfType<IDisposable>())
        {
            overlayCanvasObject.Dispose();
        }
    }
}
