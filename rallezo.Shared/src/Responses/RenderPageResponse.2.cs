/*
 * Successful page-render reply holding the rendered image as raw bytes.
 */
namespace rallezo.Shared.Responses;

public class RenderPageResponse : PDFResponse
{
	public override string ResponseType => "RenderPage";
	public override bool Success => true;
	public required byte[] ImageData { get; set; }
}
