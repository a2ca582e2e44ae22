/*
 * Base request type whose Command string selects the concrete request class.
 */
namespace rallezo.Shared.Requests;

public abstract class PDFRequest
{
	public abstract string Command { get; }	
}
