/*
 * Keys for export options, all under encryption. There is a password to open, a Restrict key, and
 * seven Permit keys for printing, high-quality printing, filling forms, modifying, copying,
 * annotating and assembling.
 */
namespace rallezo.Services.Settings;

public static class ExportSettings
{
    // Encryption
    public const string PasswordToOpen      = "ExportSettings.PasswordToOpen";
    public const string Restrict            = "ExportSettings.Restrict";
    public const string PermitPrint         = "ExportSettings.PermitPrint";
    public const string PermitHighQualityPrint = "ExportSettings.PermitHighQualityPrint";
    public const string PermitFillForms     = "ExportSettings.PermitFillForms";
    public const string PermitModify        = "ExportSettings.PermitModify";
    public const string PermitCopy          = "ExportSettings.PermitCopy";
    public const string PermitAnnotate      = "ExportSettings.PermitAnnotate";
    public const string PermitAssemble      = "ExportSettings.PermitAssemble";
}
