namespace rallezo.Domain.Entities.Canvas;

// this class relies on input from NSLabelsEditor
public class WorkDetailsCanvasObject : TextFormattingCanvasObject
{
    //this template is to be loaded when the object is created
    //and contains placeholders that are replaced with values from NSLabelsEditor
    public string TextTemplate { get; set; } = string.Empty;
}
