/*
 * Wraps a single canvas object model for the clipboard together with the source canvas width and
 * height, the ClipboardMethod used, and a constant app id and version number.
 */
using rallezo.Services.Editor.Models;

namespace rallezo.ViewModels.Editor;

public sealed class ClipboardPayload(CanvasObjectModel item, double sourceCanvasWidth, double sourceCanvasheight, ClipboardMethod creationMethod)
{
    public string AppId => "rallezo";
    public int Version => 1;
    public double SourceCanvasWidth { get; init; } = sourceCanvasWidth;
    public double SourceCanvasHeight { get; init; } = sourceCanvasheight;
    public CanvasObjectModel Item { get; init; } = item;
    public ClipboardMethod CreationMethod { get; init; } = creationMethod;
}
