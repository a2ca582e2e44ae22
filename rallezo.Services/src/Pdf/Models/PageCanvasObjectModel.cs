/*
 * Describes where a canvas object sits: X and Y on a page of the given width and height, with the
 * page number defaulting to 1.
 */
namespace rallezo.Services.Pdf.Models
{
    public class PageCanvasObjectModel
    {
        public double X { get; set; } = 0;
        public double Y { get; set; } = 0;
        public double PageWidth { get; set; } = 0;
        public double PageHeight { get; set; } = 0;
        public int PageNumber { get; set; } = 1;
    }
}
