/*
 * Turns the app's paper description into a System.Drawing.Printing PaperSize for Windows printing.
 */
using rallezo.Services.Printing.Models;
using System.Drawing.Printing;

namespace rallezo.Services.Windows.Extensions
{
    public static class IPaperExtensions
    {
        public static PaperSize GetPaperSize(this IPaper paper)
        {
            // PaperSize takes hundredths of an inch, and the cast truncates, so 8.5 inches gives
            // 850 and 8.267 gives 826.
            return new PaperSize()
            {
                Width = (int)(paper.WidthInches * 100),
                Height = (int)(paper.HeightInches * 100),
                PaperName = paper.Name,
                RawKind = (int)paper.PaperKind
            };
        }
    }
}
