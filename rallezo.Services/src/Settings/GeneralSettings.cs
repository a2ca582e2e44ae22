/*
 * Keys for general PDF options: rendering annotations and protected PDFs.
 */
namespace rallezo.Services.Settings;

public static class GeneralSettings
{
    public const string RenderPdfAnotations = "GeneralSettings.RenderPdfAnotations";
    public const string ProtectedPdfs       = "GeneralSettings.ProtectedPdfs";
}
