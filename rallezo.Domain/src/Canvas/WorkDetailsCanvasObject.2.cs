/*
 * A text-formatted canvas object that holds a template string, empty by default.
 */
using rallezo.Domain.Entities;

namespace rallezo.Domain.Entities.Canvas;

public class WorkDetailsCanvasObject : TextFormattingCanvasObject
{
    public string TextTemplate { get; set; } = string.Empty;
}
