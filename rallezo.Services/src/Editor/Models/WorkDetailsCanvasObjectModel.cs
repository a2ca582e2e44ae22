/*
 * Text element holding a text template, empty by default, with shared formatting.
 */
namespace rallezo.Services.Editor.Models;

public class WorkDetailsCanvasObjectModel : TextFormattingCanvasObjectModel
{
    public string TextTemplate { get; set; } = string.Empty;
}
