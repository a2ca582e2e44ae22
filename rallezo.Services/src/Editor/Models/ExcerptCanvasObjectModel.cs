/*
 * Marked-range model that adds no fields of its own beyond the shared range and label settings.
 */
namespace rallezo.Services.Editor.Models;

public class ExcerptCanvasObjectModel : MarkedRangeCanvasObjectModel
{
}
