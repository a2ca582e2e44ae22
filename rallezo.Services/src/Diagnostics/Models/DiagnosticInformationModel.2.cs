/*
 * Holds the sender details and description sent as form fields; each defaults to an empty string.
 */
namespace rallezo.Services.Diagnostics.Models;

public class DiagnosticInformationModel
{
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Description { get; set; } = "";
}
