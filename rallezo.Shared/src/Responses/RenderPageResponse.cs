namespace rallezo.Shared.Responses;

/// <summary>
/// Response for RenderPage command containing the rendered image data.
/// </summary>
public class RenderPageResponse : PDFResponse
{
    /// <inheritdoc />
    public override string ResponseType => "RenderPage";

    /// <inheritdoc />
    public override bool Success => true;

    /// <summary>
    /// Gets the rendered page image data as a byte array.
    /// </summary>
    public required byte[] ImageData { get; set; }
}
