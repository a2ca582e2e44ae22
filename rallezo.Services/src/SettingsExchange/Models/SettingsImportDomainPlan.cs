/*
 * Models an import plan and its preview. A plan holds items, each tagged with a domain and an
 * action, plus warnings and errors; the per-domain plan derives its counts and filtered views from
 * its items on every read. Field changes describe individual value differences inside an item, and
 * the preview pairs a manifest with per-domain summaries. Import is allowed only while the error
 * list is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace rallezo.Services.SettingsExchange.Models;

public sealed class SettingsImportDomainPlan
{
    public required SettingsPackageContentType Domain { get; init; }

    public required IReadOnlyList<SettingsImportPlanItem> Items { get; init; }

    /// <summary>
    /// Warnings and errors default to empty arrays, so Count can be read without a null check
    /// unless null is set explicitly.
    /// </summary>
    public IReadOnlyList<SettingsImportIssue> Warnings { get; init; } = Array.Empty<SettingsImportIssue>();

    public IReadOnlyList<SettingsImportIssue> Errors { get; init; } = Array.Empty<SettingsImportIssue>();

    /// <summary>
    /// Each count re-enumerates Items on every access; for example, items with actions Create,
    /// Create and Unchanged give CreatedCount 2 and UnchangedCount 1.
    /// </summary>
    public int CreatedCount => Items.Count(item => item.Action == SettingsImportAction.Create);

    public int UpdatedCount => Items.Count(item => item.Action == SettingsImportAction.Update);

    public int DeletedCount => Items.Count(item => item.Action == SettingsImportAction.Delete);

    public int UnchangedCount => Items.Count(item => item.Action == SettingsImportAction.Unchanged);

    public int RetainedCount => Items.Count(item => item.Action == SettingsImportAction.Retain);

    public int SkippedCount => Items.Count(item => item.Action == SettingsImportAction.Skip);

    /// <summary>
    /// Only Create, Update and Delete count as changes; a plan whose items are all Unchanged,
    /// Retain or Skip reports no changes.
    /// </summary>
    public bool HasChanges => CreatedCount > 0 || UpdatedCount > 0 || DeletedCount > 0;

    public bool HasWarnings => Warnings.Count > 0;

    public bool HasErrors => Errors.Count > 0;

    /// <summary>
    /// ChangeItems and InformationalItems split the six actions three and three, matching
    /// HasChanges; both are lazy, so they reflect Items at enumeration time.
    /// </summary>
    public IEnumerable<SettingsImportPlanItem> ChangeItems =>
        Items.Where(item => item.Action is SettingsImportAction.Create or SettingsImportAction.Update or SettingsImportAction.Delete);

    public IEnumerable<SettingsImportPlanItem> InformationalItems =>
        Items.Where(item => item.Action is SettingsImportAction.Unchanged or SettingsImportAction.Retain or SettingsImportAction.Skip);
}

public sealed class SettingsImportDomainSummary
{
    public required SettingsPackageContentType Domain { get; init; }

    public required int ItemCount { get; init; }

    public required string SummaryKey { get; init; }

    public IReadOnlyList<string> SummaryParameters { get; init; } = Array.Empty<string>();
}

public sealed class SettingsImportIssue
{
    public required SettingsImportIssueSeverity Severity { get; init; }

    public required string MessageKey { get; init; }

    /// <summary>
    /// Issues fall into the General category unless a category is set.
    /// </summary>
    public SettingsImportIssueCategory Category { get; init; } = SettingsImportIssueCategory.General;

    public IReadOnlyList<string> MessageParameters { get; init; } = Array.Empty<string>();
}

public sealed class SettingsImportPlan
{
    public required SettingsPackage Package { get; init; }

    public required IReadOnlyList<SettingsImportPlanItem> Items { get; init; }

    public required IReadOnlyList<SettingsImportIssue> Warnings { get; init; }

    public required IReadOnlyList<SettingsImportIssue> Errors { get; init; }

    /// <summary>
    /// Warnings do not block an import; a single error makes CanImport false.
    /// </summary>
    public bool CanImport => Errors.Count == 0;
}

public sealed class SettingsImportPlanItem
{
    public required SettingsPackageContentType Domain { get; init; }

    public required SettingsImportAction Action { get; init; }

    public required string DescriptionKey { get; init; }

    public IReadOnlyList<string> DescriptionParameters { get; init; } = Array.Empty<string>();

    public IReadOnlyList<SettingsImportFieldChange> FieldChanges { get; init; } = Array.Empty<SettingsImportFieldChange>();

    public bool TranslateValue { get; init; }
}

public sealed class SettingsImportFieldChange
{
    public required string LabelKey { get; init; }

    /// <summary>
    /// A field change counts as an update unless another kind is given.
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

public sealed class SettingsImportPreview
{
    public required SettingsPackageManifest Manifest { get; init; }

    public required IReadOnlyList<SettingsImportDomainSummary> Domains { get; init; }

    public required IReadOnlyList<SettingsImportIssue> Warnings { get; init; }

    public required IReadOnlyList<SettingsImportIssue> Errors { get; init; }

    public bool CanImport => Errors.Count == 0;
}
