/*
 * Delegate building a canvas object for a given type, plus the object type enum.
 */
namespace rallezo.ViewModels.Editor;

public delegate ICanvasObject CanvasObjectFactory(CanvasObjectType canvasObjectType);

public enum CanvasObjectType
{
    None,
    Text,
    PartNumber,
    PartInstruments,
    WorkDetails,
    Image,
    Rectangle
}
