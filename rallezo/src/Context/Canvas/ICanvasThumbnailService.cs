/*
 * Asynchronously derives one page's canvas objects from the global objects and a render context.
 */
using rallezo.ViewModels.Editor;

namespace rallezo.Context.Canvas;

public interface ICanvasThumbnailService
{
    Task<IReadOnlyList<ICanvasObject>> GetPageCanvasObjectsAsync(
        IEnumerable<ICanvasObject> globalCanvasObjects,
        CanvasRenderContext context);
}
