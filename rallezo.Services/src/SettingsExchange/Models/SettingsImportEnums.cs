namespace rallezo.Services.SettingsExchange.Models;

/// <summary>
/// The resolved action for a domain or an individual record during import planning.
/// </summary>
public enum SettingsImportAction
{
    /// <summary>
    /// Members carry no explicit values, so inserting one in the middle shifts every later member's
    /// number.
    /// </summary>
    Create, Update, Delete, Retain, Unchanged, Skip
}

/// <summary>Whether a validation finding is blocking (Error) or informational only (Warning).</summary>
public enum SettingsImportIssueSeverity
{
    /// <summary>
    /// Warning precedes Error, so Error compares greater when severities are ordered.
    /// </summary>
    Warning, Error
}

/// <summary>
/// Grouping dimension for validation issue rows.
/// </summary>
public enum SettingsImportIssueCategory
{
    /// <summary>
    /// Explicit values keep issue grouping stable if members are added later.
    /// </summary>
    General = 0,
    PrinterCompatibility = 1,
}

/// <summary>Describes how a single field changed between the package payload and the destination record.</summary>
public enum SettingsImportFieldChangeKind
{
    /// <summary>
    /// Updated comes first, so it is the default value of this type.
    /// </summary>
    Updated,
    Added,
    Removed,
}
