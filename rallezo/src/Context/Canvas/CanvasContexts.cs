/*
 * Builds the canvas objects for one page preview from the shared, global objects.
 * CanvasRenderContext bundles the file, its position among all files, the page number and page
 * count, and optionally the page model; without a page model, the file's page models supply it.
 * Each global object visible on that file and page is copied through its model into a new,
 * non-selectable instance sized to the page. The copies are then passed to the context applier so
 * they get page-specific content. Only copies the applier leaves visible are returned.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using rallezo.Services.Editor;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.TextAndNumbering.Models;
using rallezo.ViewModels.Editor;
using rallezo.ViewModels.Editor.CanvasObjects;

namespace rallezo.Context.Canvas;

/// <summary>
/// Everything needed to render a canvas for a particular file and page.
/// </summary>
public record CanvasRenderContext(
    IFile File,
    int FileIndex,
    int TotalFiles,
    int PageNumber,
    int NumPages,
    PageModel? Page = null);

public class CanvasThumbnailService : ICanvasThumbnailService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ICanvasContextApplier _contextApplier;

    public CanvasThumbnailService(IServiceProvider serviceProvider, ICanvasContextApplier contextApplier)
    {
        _serviceProvider = serviceProvider;
        _contextApplier = contextApplier;
    }

    public async Task<IReadOnlyList<ICanvasObject>> GetPageCanvasObjectsAsync(
        IEnumerable<ICanvasObject> globalCanvasObjects, CanvasRenderContext ctx)
    {
        var result = new List<ICanvasObject>();

        PageModel? pageModel = ctx.Page;
        if (pageModel is null)
        {
            PageModel[] pages = ctx.File.PageModels.ToArray();
            // PageNumber is 1-based. An out-of-range value, below 1 or above the page count (for
            // example page 5 of 4), returns an empty list without building any copies.
            if (ctx.PageNumber < 1 || ctx.PageNumber > pages.Length)
            {
                return result;
            }

            pageModel = pages[ctx.PageNumber - 1];
        }

        // ToList takes a snapshot, so the loop works on a fixed copy of the source sequence.
        foreach (ICanvasObject globalCanvasObject in globalCanvasObjects.ToList())
        {
            // VisibilityLimit: only objects that (specified or implicitly) belong to this file on this page
            if (CanvasVisibility.IsVisibleOn(
                    globalCanvasObject.FileScope,
                    globalCanvasObject.SpecifiedFullFileName,
                    globalCanvasObject.PagesToAddTo,
                    globalCanvasObject.SpecifiedPageRange,
                    ctx.File.FullFileName, ctx.PageNumber, ctx.NumPages, ctx.File.IsSelected))
            {
                // Copy the model and then create a new ICanvasObject from it, because the thumbnail needs its own instance
                // (with own pagination, etc.)
                // ImageCanvasObject loses its bound bitmaps in the model round trip -> carry them over below
                ICanvasObject canvasThumbnail = CanvasObject.FromModel(
                    globalCanvasObject is ImageCanvasObject imageCanvasObject
                        ? imageCanvasObject.ToModel(false)
                        : globalCanvasObject.ToModel(),
                    _serviceProvider,
                    pageModel.Width,
                    pageModel.Height,
                    ctx.PageNumber,
                    ctx.NumPages,
                    globalCanvasObject.IsInPageTemplate,
                    globalCanvasObject.SpecifiedFullFileName,
                    globalCanvasObject.SpecifiedPageRange);

                // Overlay elements (sample previews): visible, but never interactive
                canvasThumbnail.IsSelectable = false;

                if (globalCanvasObject is ImageCanvasObject sourceImage
                    && canvasThumbnail is ImageCanvasObject thumbnailImage)
                {
                    thumbnailImage.Image = sourceImage.Image;
                }

                result.Add(canvasThumbnail);
            }
        }

        // The applier checks visibility again and writes page-specific values into the copies.
        await _contextApplier.ApplyAsync(result, ctx);

        // The applier can set IsVisible to false, so the filter runs after it.
        return result.Where(o => o.IsVisible).ToList();
    }
}
