namespace rallezo.Services.Pdf.Models
{
    /// <summary>
    /// Adds a width and a height, both defaulting to zero, to a positioned canvas object.
    /// </summary>
    public class PageRectangularCanvasObjectModel : PageCanvasObjectModel
    {
        public double Width { get; set; } = 0;
        public double Height { get; set; } = 0;
    }
}
