namespace rallezo.Shared.Requests;

public class RenderPageRequest : PDFRequest
{
	public override string Command => "RenderPage";

	public required string FilePath { get; set; }
	/// <summary>
	/// Index of the page in the PDF document - 0 is the first page
	/// </summary>
	public int PageIndex { get; set; }
	/// <summary>
	/// Scale factor for rendering (if needed, else 1 for 72 DPI rendering. 1.5 for 108 DPI, 2 for 144 DPI, etc)
	/// </summary>
	public double Scale { get; set; }
	/// <summary>
	/// Scale has no initializer, so an unset Scale is 0 rather than the 1 that gives 72 DPI; 2
	/// gives 144 DPI.
	/// </summary>
	public bool RenderAnnotations { get; set; } = false;
}
