namespace rallezo.Services.Pdf;

/// <summary>
/// What happens before a protected PDF is changed: the user is asked, or the protection is
/// removed without asking. Stored as the setting GeneralSettings.ProtectedPdfs.
/// </summary>
public enum ProtectedPdfDefault
{
    Ask,
    RemoveProtection
}
