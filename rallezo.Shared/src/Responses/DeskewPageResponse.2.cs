namespace rallezo.Shared.Responses;

/// <summary>
/// Always reports success; failures travel as ErrorResponse instead.
/// </summary>
public class DeskewPageResponse : PDFResponse
{
	public override string ResponseType => "DeskewPage";
	public override bool Success => true;
	public required byte[] PdfPageData { get; set; }

	/// <summary>
	/// If page is already aligned, can be quickly skipped
	/// </summary>
	public bool Skip { get; set; } = false;
}
