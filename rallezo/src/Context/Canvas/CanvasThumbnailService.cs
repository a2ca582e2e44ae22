/*
 * Builds the canvas objects shown for one page: each incoming object is recreated from its model
 * with that page's width, height, page number and page count, made unselectable, and then passed
 * with the others to the context applier. Only the objects still visible after the applier runs
 * are returned.
 */
using rallezo.ViewModels.Editor;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System;

namespace rallezo.Context.Canvas
{
    public class CanvasThumbnailService : ICanvasThumbnailService
    {
        private readonly IServiceProvider _serviceProvider;

        private readonly ICanvasContextApplier _contextApplier;

        public CanvasThumbnailService(
            IServiceProvider serviceProvider,
            ICanvasContextApplier contextApplier)
        {
            _serviceProvider = serviceProvider;
            _contextApplier = contextApplier;
        }

        public async Task<IReadOnlyList<ICanvasObject>> GetPageCanvasObjectsAsync(
            IEnumerable<ICanvasObject> globalCanvasObjects,
            CanvasRenderContext ctx)
        {
            var result = new List<ICanvasObject>();

            foreach (var cloned in globalCanvasObjects)
            {
                var co = CanvasObject.FromModel(
                    cloned.ToModel(),
                    _serviceProvider,
                    ctx.File.PageModels[ctx.PageNumber - 1].Width,
                    ctx.File.PageModels[ctx.PageNumber - 1].Height,
                    ctx.PageNumber,
                    ctx.NumPages,
                    cloned.IsInPageTemplate,
                    cloned.SpecifiedFullFileName,
                    cloned.SpecifiedPageRange
                );

                co.IsSelectable = false;
                result.Add(co);
            }

            // The applier sees every rebuilt object, including those it may hide; the IsVisible
            // filter runs only after it completes.
            await _contextApplier.ApplyAsync(result, ctx);

            return result.Where(o => o.IsVisible).ToList();
        }
    }
}
