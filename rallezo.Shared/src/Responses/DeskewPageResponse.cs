namespace rallezo.Shared.Responses;

/// <summary>
/// Response for DeskewPage command containing the deskewed page data and detected angle.
/// </summary>
public class DeskewPageResponse : PDFResponse
{
    /// <inheritdoc />
    public override string ResponseType => "DeskewPage";

    /// <inheritdoc />
    public override bool Success => true;

    /// <summary>
    /// Gets the deskewed page as a single-page PDF (bytes).
    /// </summary>
    public required byte[] PdfPageData { get; set; }

    /// <summary>
    /// Gets whether the page could not be safely deskewed and the original unrotated page should be used instead.
    /// </summary>
    public bool Skip { get; set; }

    /// <summary>
    /// Gets the corrected rotation angle in degrees, or 0 when skipped.
    /// </summary>
    public double Angle { get; set; }
}
