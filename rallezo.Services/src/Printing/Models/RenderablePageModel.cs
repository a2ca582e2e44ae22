/*
 * Describes one page to render: its page number, which copy it belongs to, and the total copy
 * count.
 */
namespace rallezo.Services.Printing.Models;

public class RenderablePageModel(int pageNumber, int copyNumber, int numberOfCopies)
{
    public int PageNumber { get; set; } = pageNumber;

    public int CopyNumber { get; set; } = copyNumber;

    public int NumberOfCopies { get; set; } = numberOfCopies;
}
