/*
 * Wraps one import issue for display, translating its message key with its parameters once in the
 * constructor and keeping its severity.
 */
using rallezo.Lang;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.ViewModels.Settings.Transfer;

public sealed class SettingsImportPreviewIssueViewModel
{
    public SettingsImportPreviewIssueViewModel(
        TranslationSource translationSource,
        SettingsImportIssue issue
    )
    {
        Message = translationSource.GetString(issue.MessageKey, issue.MessageParameters.ToArray());
        Severity = issue.Severity;
    }

    public string Message { get; }
    public SettingsImportIssueSeverity Severity { get; }
}
