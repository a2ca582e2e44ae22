namespace rallezo.Services.Pdf.Models
{
    /// <summary>
    /// A rectangular canvas object carrying image bytes that must be supplied when it is created.
    /// </summary>
    public class PageImageCanvasObjectModel : PageRectangularCanvasObjectModel
    {
        public required byte[] ImageData { get; set; }
    }
}
