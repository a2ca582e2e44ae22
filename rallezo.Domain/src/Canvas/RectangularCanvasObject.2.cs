/*
 * An abstract base that adds a width and height in millimetres to a canvas object's relative
 * position.
 */
using rallezo.Domain.Entities;
using System.ComponentModel.DataAnnotations;

namespace rallezo.Domain.Entities.Canvas;

public abstract class RectangularCanvasObject : CanvasObject
{
    public double WidthMm { get; set; }
    public double HeightMm { get; set; }
}
