/*
 * Extends the page thumbnail with canvas objects drawn over it. When the base thumbnail load
 * command stops executing, a background task builds a render context from the file's position
 * among the open files and the page's 1-based number. It then asks the canvas thumbnail service
 * which canvas objects apply to this page and swaps them into the bound collection on the UI
 * thread. Disposal runs the base cleanup first, then disposes every overlay that implements
 * IDisposable.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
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
using rallezo.ViewModels.Editor;
using ReactiveUI;

namespace rallezo.ViewModels.Pagination;

public class PageThumbnailViewModelWithOverlays : PageThumbnailViewModel
{
    private readonly ICanvasThumbnailService _canvasThumbnailService;
    private readonly IFilesContext _filesContext;

    public ObservableCollection<ICanvasObject> OverlayCanvasObjects { get; } = new();
    
    public PageThumbnailViewModelWithOverlays(
        IPdfRenderingService renderingService,
        ILogger<PageThumbnailViewModel> logger,
        IFile fileModel,
        PageModelWithIndex pageModelWithIndex, TranslationSource translationSource, ICanvasThumbnailService canvasThumbnailService, IFilesContext filesContext) 
        : base(renderingService, logger, fileModel, pageModelWithIndex, translationSource)
    {
        _canvasThumbnailService = canvasThumbnailService;
        _filesContext = filesContext;

        // DistinctUntilChanged plus the filter means only a change to not-executing starts an
        // overlay load, so each finished thumbnail load triggers one refresh.
        LoadThumbnailCommand.IsExecuting
            .DistinctUntilChanged()
            .Where(isExecuting => !isExecuting)
            .Subscribe(isExecuting =>
            {
                // Run overlay loading after base thumbnail finished
                _ = Task.Run(LoadOverlaysAsync);
            });
    }
    
    private async Task LoadOverlaysAsync()
    {
        // Non-PDF files get no overlays, and the collection keeps whatever it already held.
        if (FileModel is not PDFFileModel pdfFileModel)
        {
            return;
        }
        
        
        // IndexOf returns -1 if the file is no longer in the list, and that value is passed on
        // unchanged.
        var fileIndex = _filesContext.Files.IndexOf(FileModel);
        var fileCount = _filesContext.Files.Count;

        // PageIndex is zero-based, so index 0 becomes page number 1.
        var pageNumber = PageIndex + 1;
        var pageCount = FileModel.NumPages;

        var renderContext = new CanvasRenderContext(
            FileModel,
            fileIndex,
            fileCount,
            pageNumber,
            pageCount);
        
        var overlays = await _canvasThumbnailService
            .GetPageCanvasObjectsAsync(_filesContext.CanvasContext.CanvasObjects, renderContext);

        // The collection is bound to the view, so it is changed on the UI thread. Clearing before
        // AddRange replaces the old overlays instead of adding to them.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            OverlayCanvasObjects.Clear();
            OverlayCanvasObjects.AddRange(overlays);
        });
    }

    public override void Dispose()
    {
        base.Dispose();

        foreach (var overlay in OverlayCanvasObjects.OfType<IDisposable>())
        {
            overlay.Dispose();
        }
    }
}
