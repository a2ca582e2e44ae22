/*
 * Delegate that creates an editor canvas object for the requested object type.
 */
namespace rallezo.ViewModels.Editor;

public delegate ICanvasObject CanvasObjectFactory(CanvasObjectType canvasObjectType);
