/*
 * A marked-range annotation adding no fields beyond those it inherits.
 */
namespace rallezo.Domain.Entities.Canvas;

public class ExcerptCanvasObject : MarkedRangeCanvasObject
{
}
