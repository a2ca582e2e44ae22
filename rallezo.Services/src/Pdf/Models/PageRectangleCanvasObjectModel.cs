namespace rallezo.Services.Pdf.Models
{
    /// <summary>
    /// A rectangular canvas object with a stroke width and hex stroke and fill colours, defaulting
    /// to zero width, a black stroke and a white fill.
    /// </summary>
    public class PageRectangleCanvasObjectModel : PageRectangularCanvasObjectModel
    {
        public float StrokeWidth { get; set; } = 0;
        public string StrokeHexColor { get; set; } = "#000000";
        public string FillHexColor { get; set; } = "#FFFFFF";
    }
}
