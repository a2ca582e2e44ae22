namespace rallezo.Shared.Requests;

/// <summary>
/// Request to deskew (detect and correct rotation) of a specific page in a PDF document.
/// </summary>
public class DeskewPageRequest : PDFRequest
{
    /// <inheritdoc />
    public override string Command => "DeskewPage";

    /// <summary>
    /// Gets the full path to the PDF file from which to deskew a page.
    /// </summary>
    public required string FilePath { get; set; }

    /// <summary>
    /// Gets the zero-based index of the page to deskew.
    /// </summary>
    public int PageIndex { get; set; }

    /// <summary>
    /// Gets whether the page must be rasterised first.
    /// </summary>
    public bool Rasterise { get; set; }

    /// <summary>
    /// Gets an optional password for encrypted PDFs.
    /// </summary>
    public string? Password { get; set; }
}
