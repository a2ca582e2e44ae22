/*
 * Groups one settings area's import plan items for the preview. Each item is wrapped in a
 * SettingsImportPlanItemViewModel. Only the items that create, update or delete something are kept
 * as ChangedItems, together with a matching tree of nodes. Every action kind is counted to build a
 * one-line translated summary. IsSelected starts true and IsExpanded false, and both notify the
 * view of changes; everything else is fixed at construction.
 */
using rallezo.Lang;
using rallezo.Services.SettingsExchange.Models;
using ReactiveUI;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace rallezo.ViewModels.Settings.Transfer;

public sealed class SettingsImportPlanDomainViewModel : ReactiveObject
{
    private bool _isExpanded;
    private bool _isSelected = true;

    public SettingsImportPlanDomainViewModel(
        TranslationSource translationSource,
        SettingsPackageContentType domain,
        IEnumerable<SettingsImportPlanItem> items)
    {
        Domain = domain;
        Name = GetDomainName(translationSource, domain);
        // Materialised once, so the item view models and their translations are not rebuilt for
        // each of the six counts below.
        var allItems = items
            .Select(item => new SettingsImportPlanItemViewModel(translationSource, item))
            .ToArray();
        // Unchanged, Retain and Skip items are left out of this list and show up only in the
        // counts.
        ChangedItems = new ObservableCollection<SettingsImportPlanItemViewModel>(allItems
            .Where(item => item.Action is SettingsImportAction.Create or SettingsImportAction.Update or SettingsImportAction.Delete));
        // A snapshot built from ChangedItems at this point: each node carries the item description
        // and one child per field change. Later edits to the ObservableCollection do not reach it.
        ChangedNodes = ChangedItems
            .Select(item => SettingsImportTreeNodeViewModel.ForPlanItem(
                item.Description,
                item.FieldChanges.Select(SettingsImportTreeNodeViewModel.ForFieldChange).ToArray()))
            .ToArray();
        CreatedCount = allItems.Count(item => item.Action == SettingsImportAction.Create);
        UpdatedCount = allItems.Count(item => item.Action == SettingsImportAction.Update);
        DeletedCount = allItems.Count(item => item.Action == SettingsImportAction.Delete);
        UnchangedCount = allItems.Count(item => item.Action == SettingsImportAction.Unchanged);
        RetainedCount = allItems.Count(item => item.Action == SettingsImportAction.Retain);
        SkippedCount = allItems.Count(item => item.Action == SettingsImportAction.Skip);
        // Must follow the count assignments, since BuildSummary reads them.
        Summary = BuildSummary(translationSource);
    }

    public SettingsPackageContentType Domain { get; }

    public string Name { get; }

    public string Summary { get; }

    public ObservableCollection<SettingsImportPlanItemViewModel> ChangedItems { get; }

    public IReadOnlyList<SettingsImportTreeNodeViewModel> ChangedNodes { get; }

    public int CreatedCount { get; }

    public int UpdatedCount { get; }

    public int DeletedCount { get; }

    public int UnchangedCount { get; }

    public int RetainedCount { get; }

    public int SkippedCount { get; }

    public bool HasChanges => ChangedItems.Count > 0;

    public bool HasNoChanges => !HasChanges;

    /// <summary>
    /// Returns a translation key, not text. A domain whose items are only unchanged, retained or
    /// skipped gets the no-direct-changes key; otherwise the plain no-changes key is used.
    /// </summary>
    public string NoChangesMessage => HasInformationalItems
        ? "SettingsImportNoDirectChanges"
        : "SettingsImportSummaryNoChanges";

    public bool HasInformationalItems => UnchangedCount > 0 || RetainedCount > 0 || SkippedCount > 0;

    public bool IsExpanded
    {
        get => _isExpanded;
        set => this.RaiseAndSetIfChanged(ref _isExpanded, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }

    /// <summary>
    /// Adds one part per non-zero count, in a fixed order, joined with a comma and space. For
    /// example, 2 created and 1 skipped gives the added text for 2 followed by the skipped text for
    /// 1. If every count is zero, the no-changes text is returned instead.
    /// </summary>
    private string BuildSummary(TranslationSource translationSource)
    {
        var parts = new List<string>();
        if (CreatedCount > 0)
        {
            parts.Add(translationSource.GetString(
                "SettingsImportSummaryAdded",
                CreatedCount.ToString()));
        }

        if (UpdatedCount > 0)
        {
            parts.Add(translationSource.GetString(
                "SettingsImportSummaryChanged",
                UpdatedCount.ToString()));
        }

        if (DeletedCount > 0)
        {
            parts.Add(translationSource.GetString(
                "SettingsImportSummaryRemoved",
                DeletedCount.ToString()));
        }

        if (UnchangedCount > 0)
        {
            parts.Add(translationSource.GetString(
                "SettingsImportSummaryUnchanged",
                UnchangedCount.ToString()));
        }

        if (RetainedCount > 0)
        {
            parts.Add(translationSource.GetString(
                "SettingsImportSummaryRetained",
                RetainedCount.ToString()));
        }

        if (SkippedCount > 0)
        {
            parts.Add(translationSource.GetString(
                "SettingsImportSummarySkipped",
                SkippedCount.ToString()));
        }

        return parts.Count == 0
            ? translationSource["SettingsImportSummaryNoChanges"]
            : string.Join(", ", parts);
    }

    /// <summary>
    /// Each known domain maps to a translation key, and Integrations uses the ApisSettings key.
    /// Any other value falls back to the untranslated enum name.
    /// </summary>
    private static string GetDomainName(TranslationSource translationSource, SettingsPackageContentType domain) =>
        domain switch
        {
            SettingsPackageContentType.FileNaming => translationSource["FileSettings"],
            SettingsPackageContentType.Instrumentation => translationSource["InstrumentationSettings"],
            SettingsPackageContentType.Integrations => translationSource["ApisSettings"],
            SettingsPackageContentType.Pagination => translationSource["PaginationSettings"],
            SettingsPackageContentType.InstrumentsAndSections => translationSource[
                "SettingsImportDomainInstrumentsAndSections"],
            SettingsPackageContentType.Printing => translationSource["SettingsImportDomainPrinting"],
            SettingsPackageContentType.PageTemplates => translationSource["PageTemplateSettings"],
            _ => domain.ToString()
        };
}
