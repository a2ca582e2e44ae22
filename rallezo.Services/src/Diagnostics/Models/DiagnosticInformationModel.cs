/*
 * Sender contact details and a description, sent as form fields in a diagnostics report; all
 * default to empty.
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
