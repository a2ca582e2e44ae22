/*
 * Contract for applying canvas objects asynchronously against a render context.
 */
using rallezo.ViewModels.Editor;

namespace rallezo.Context.Canvas;

public interface ICanvasContextApplier
{
    Task ApplyAsync(
        IEnumerable<ICanvasObject> canvasObjects,
        CanvasRenderContext context);
}
