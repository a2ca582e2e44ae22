/*
 * Lists the kinds of editor canvas object, including numbering fields, shapes, images, cuts and
 * excerpts.
 */
namespace rallezo.ViewModels.Editor;

public enum CanvasObjectType
{
    None,
    Text,
    PartNumber,
    PageNumber,
    PartInstruments,
    WorkDetails,
    Image,
    Rectangle,
    Oval,
    Line,
    Freeform,
    Cut,
    FreeformLine,
    Excerpt,
}
