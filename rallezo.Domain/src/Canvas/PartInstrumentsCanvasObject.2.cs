/*
 * A text-formatted canvas object with no members of its own; its type alone sets it apart.
 */
namespace rallezo.Domain.Entities.Canvas;

public class PartInstrumentsCanvasObject : TextFormattingCanvasObject
{

}
