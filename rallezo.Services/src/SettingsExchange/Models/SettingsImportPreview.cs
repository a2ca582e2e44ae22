/*
 * Describes what an import would do before it runs. A preview summarises each area of a package
 * with item counts and collects warnings and errors. A plan holds the package itself with per-item
 * actions, and a per-area plan groups items and derives counts and filtered views from them. Text
 * is carried as keys with string parameter lists rather than finished sentences, and each
 * parameter list defaults to empty.
 */
using System.Collections.Generic;
using System.Linq;

namespace rallezo.Services.SettingsExchange.Models;

public sealed class SettingsImportPreview
{
    public required SettingsPackageManifest Manifest { get; init; }
    public required IReadOnlyList<SettingsImportDomainSummary> Domains { get; init; }
    public required IReadOnlyList<SettingsImportIssue> Warnings { get; init; }
    public required IReadOnlyList<SettingsImportIssue> Errors { get; init; }
    /// <summary>
    /// Only errors block an import, so a preview with warnings but no errors still reports true.
    /// </summary>
    public bool CanImport => Errors.Count == 0;
}

public sealed class SettingsImportDomainSummary
{
    public required SettingsPackageContentType Domain { get; init; }
    public required int ItemCount { get; init; }
    public required string SummaryKey { get; init; }
    public IReadOnlyList<string> SummaryParameters { get; init; } = [];
}

public sealed class SettingsImportIssue
{
    public required SettingsImportIssueSeverity Severity { get; init; }
    /// <summary>
    /// Category defaults to General, so only issues that set a category explicitly land anywhere
    /// else.
    /// </summary>
    public SettingsImportIssueCategory Category { get; init; } = SettingsImportIssueCategory.General;
    public required string MessageKey { get; init; }
    public IReadOnlyList<string> MessageParameters { get; init; } = [];
    public SettingsPackageContentType? UnlessSelected { get; init; }
}

public sealed class SettingsImportPlan
{
    public required SettingsPackage Package { get; init; }
    public required IReadOnlyList<SettingsImportPlanItem> Items { get; init; }
    public required IReadOnlyList<SettingsImportIssue> Warnings { get; init; }
    public required IReadOnlyList<SettingsImportIssue> Errors { get; init; }
    public bool CanImport => Errors.Count == 0;
}

public sealed class SettingsImportDomainPlan
{
    public required SettingsPackageContentType Domain { get; init; }
    public required IReadOnlyList<SettingsImportPlanItem> Items { get; init; }
    public IReadOnlyList<SettingsImportIssue> Warnings { get; init; } = [];
    public IReadOnlyList<SettingsImportIssue> Errors { get; init; } = [];

    /// <summary>
    /// Each count rescans Items on every access. For items with actions Create, Unchanged and Skip,
    /// CreatedCount, UnchangedCount and SkippedCount are each 1 and the other counts are 0.
    /// </summary>
    public int CreatedCount => Items.Count(item => item.Action == SettingsImportAction.Create);
    public int UpdatedCount => Items.Count(item => item.Action == SettingsImportAction.Update);
    public int DeletedCount => Items.Count(item => item.Action == SettingsImportAction.Delete);
    public int UnchangedCount => Items.Count(item => item.Action == SettingsImportAction.Unchanged);
    public int RetainedCount => Items.Count(item => item.Action == SettingsImportAction.Retain);
    public int SkippedCount => Items.Count(item => item.Action == SettingsImportAction.Skip);
    /// <summary>
    /// Only Create, Update and Delete count as changes, so a plan whose items are all Unchanged,
    /// Retain or Skip reports false even when it is not empty.
    /// </summary>
    public bool HasChanges => CreatedCount > 0 || UpdatedCount > 0 || DeletedCount > 0;
    public bool HasWarnings => Warnings.Count > 0;
    public bool HasErrors => Errors.Count > 0;
    /// <summary>
    /// ChangeItems and InformationalItems split Items by the same two action groups that HasChanges
    /// uses. Both are lazy, keep the original item order and re-filter Items each time they are
    /// enumerated.
    /// </summary>
    public IEnumerable<SettingsImportPlanItem> ChangeItems => Items.Where(item =>
        item.Action is SettingsImportAction.Create
            or SettingsImportAction.Update
            or SettingsImportAction.Delete);
    public IEnumerable<SettingsImportPlanItem> InformationalItems => Items.Where(item =>
        item.Action is SettingsImportAction.Unchanged
            or SettingsImportAction.Retain
            or SettingsImportAction.Skip);
}

public sealed class SettingsImportPlanItem
{
    public required SettingsPackageContentType Domain { get; init; }
    public required SettingsImportAction Action { get; init; }
    public required string DescriptionKey { get; init; }
    public IReadOnlyList<string> DescriptionParameters { get; init; } = [];
    public bool TranslateValue { get; init; }
    public IReadOnlyList<int> TranslatedParameters { get; init; } = [];
    public bool LiteralParameters { get; init; }
    public IReadOnlyList<SettingsImportFieldChange> FieldChanges { get; init; } = [];
}

public sealed class SettingsImportFieldChange
{
    public required string LabelKey { get; init; }
    /// <summary>
    /// Defaults to Updated, so a field change that sets no kind reads as an update.
    /// </summary>
    public SettingsImportFieldChangeKind Kind { get; init; } = SettingsImportFieldChangeKind.Updated;
    public string? Culture { get; init; }
    public string? OldValue { get; init; }
    public string? NewValue { get; init; }
    public bool TranslateValues { get; init; }
    public bool IsCredential { get; init; }
    public bool IsPreformatted { get; init; }
    public bool IsPrinterDriverPayload { get; init; }
}
