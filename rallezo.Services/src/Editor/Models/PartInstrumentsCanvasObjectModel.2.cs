/*
 * Text-formatted canvas object with no fields beyond its base.
 */
namespace rallezo.Services.Editor.Models;

public class PartInstrumentsCanvasObjectModel : TextFormattingCanvasObjectModel
{
    
}
