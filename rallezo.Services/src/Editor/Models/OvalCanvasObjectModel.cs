/*
 * Oval shape element with a flag marking it as a circle.
 */
namespace rallezo.Services.Editor.Models;

public class OvalCanvasObjectModel : ShapeCanvasObjectModel
{
    public bool IsCircle { get; set; }
}
