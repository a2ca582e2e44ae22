/*
 * Keys for contact details held under diagnostics: first and last name, email and phone.
 */
namespace rallezo.Services.Settings;

public static class DiagnosticsSettings
{
    public const string FirstName   = "DiagnosticsSettings.FirstName";
    public const string LastName    = "DiagnosticsSettings.LastName";
    public const string Email       = "DiagnosticsSettings.Email";
    public const string Phone       = "DiagnosticsSettings.Phone";
}
