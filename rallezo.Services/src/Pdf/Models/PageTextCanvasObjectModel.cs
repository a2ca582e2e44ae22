/*
 * A rectangular canvas object holding laid-out text lines, a required typeface, a baseline Y, a
 * font size (default 12) and a hex colour (default black).
 */
using rallezo.Services.TextAndNumbering.Models;

namespace rallezo.Services.Pdf.Models
{
    public class PageTextCanvasObjectModel : PageRectangularCanvasObjectModel
    {
        public IEnumerable<Line> Lines { get; set; } = Array.Empty<Line>();
        public required TypefaceModel TypefaceModel { get; set; }
        public double BaseLineY { get; set; }
        public double FontSize { get; set; } = 12;
        public string HexColor { get; set; } = "#000000";
    }
}
