/*
 * A text annotation adding no fields beyond its formatting.
 */
namespace rallezo.Domain.Entities.Canvas;

public class PartInstrumentsCanvasObject : TextFormattingCanvasObject 
{
}
