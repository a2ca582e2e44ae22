namespace rallezo.Shared.Requests;

public class DeskewPageRequest : PDFRequest
{
	public override string Command => "DeskewPage";

	/// <summary>
	/// PageIndex defaults to 0, the first page, when left unset.
	/// </summary>
	public required string FilePath { get; set; }
	/// <summary>
	/// Index of the page in the PDF document - 0 is the first page
	/// </summary>
	public int PageIndex { get; set; }
}
