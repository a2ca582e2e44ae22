/*
 * Text element for part instruments, using only shared text formatting.
 */
namespace rallezo.Services.Editor.Models;

public class PartInstrumentsCanvasObjectModel : TextFormattingCanvasObjectModel
{
}
