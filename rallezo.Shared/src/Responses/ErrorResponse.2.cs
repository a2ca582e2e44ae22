/*
 * Failure response carrying an error message; Success is fixed false.
 */
namespace rallezo.Shared.Responses;

public class ErrorResponse : PDFResponse
{
	public override string ResponseType => "Error";
	public override bool Success => false;
	public required string ErrorMessage { get; set; }
}
