/*
 * Base response type; ResponseType names the concrete class for deserialization.
 */
namespace rallezo.Shared.Responses;

public abstract class PDFResponse
{
	public abstract string ResponseType { get; }
	public abstract bool Success { get; }
}
