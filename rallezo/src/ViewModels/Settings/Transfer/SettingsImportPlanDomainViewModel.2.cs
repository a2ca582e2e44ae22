/*
 * Turns the import plan items of one settings domain into what the preview shows for that domain:
 * a translated name, a comma-joined summary of counts, and the list and tree of items that will
 * actually change. The constructor wraps every item and keeps only Add, Update and Delete items as
 * changes. It then counts each action over all wrapped items and builds the summary from those
 * counts. Everything except IsExpanded and IsSelected is fixed once the constructor returns, so a
 * new plan needs a new instance.
 */
using System.Collections.ObjectModel;
using rallezo.Lang;
using rallezo.Services.SettingsExchange.Models;
using ReactiveUI;
using System.Collections.Generic;

namespace rallezo.ViewModels.Settings.Transfer;

public sealed class SettingsImportPlanDomainViewModel : ReactiveObject
{
    private bool _isExpanded;
    /// <summary>
    /// Starts true, so every domain is selected for import until the user clears it, while
    /// IsExpanded starts false.
    /// </summary>
    private bool _isSelected = true;

    public SettingsImportPlanDomainViewModel(
        TranslationSource translationSource,
        SettingsPackageContentType domain,
        IEnumerable<SettingsImportPlanItem> items
    )
    {
        Domain = domain;
        Name = GetDomainName(translationSource, domain);
        // Wraps every item, including Unchanged, Retained and Skip ones, because the counts below
        // are taken over all of them while only the changing ones are listed.
        var visibleItems = items
            .Select(item => new SettingsImportPlanItemViewModel(translationSource, item))
            .ToArray();
        ChangedItems = new ObservableCollection<SettingsImportPlanItemViewModel>(
            visibleItems.Where(item => item.Action is SettingsImportAction.Add
                or SettingsImportAction.Update
                or SettingsImportAction.Delete)
        );
        // Builds one tree node per changed item, in the same order as ChangedItems, each with one
        // child node per field change of that item.
        ChangedNodes = ChangedItems
            .Select(item => SettingsImportTreeNodeViewModel.ForPlanItem(
                item.Description,
                item.FieldChanges.Select(SettingsImportTreeNodeViewModel.ForFieldChange).ToArray()
            ))
            .ToArray();
        CreatedCount = visibleItems.Count(item => item.Action == SettingsImportAction.Add);
        UpdatedCount = visibleItems.Count(item => item.Action == SettingsImportAction.Update);
        DeletedCount = visibleItems.Count(item => item.Action == SettingsImportAction.Delete);
        UnchangedCount = visibleItems.Count(item => item.Action == SettingsImportAction.Unchanged);
        RetainedCount = visibleItems.Count(item => item.Action == SettingsImportAction.Retained);
        SkippedCount = visibleItems.Count(item => item.Action == SettingsImportAction.Skip);
        // Must run after all six counts are assigned, because BuildSummary reads the count
        // properties.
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
    /// Returns a resource key, not translated text. It uses the direct-changes key when some items
    /// are unchanged, retained or skipped, and the plain no-changes key otherwise.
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
    /// Adds one translated part per nonzero count, in the fixed order added, changed, removed,
    /// unchanged, retained, skipped. For example, Created 2 and Deleted 1 with every other count at
    /// 0 gives the Added part with "2" and the Removed part with "1", joined by ", ".
    /// </summary>
    private string BuildSummary(TranslationSource translationSource)
    {
        var parts = new List<string>();
        if (CreatedCount > 0)
        {
            parts.Add(translationSource.GetString("SettingsImportSummaryAdded", CreatedCount.ToString()));
        }
        if (UpdatedCount > 0)
        {
            parts.Add(translationSource.GetString("SettingsImportSummaryChanged", UpdatedCount.ToString()));
        }
        if (DeletedCount > 0)
        {
            parts.Add(translationSource.GetString("SettingsImportSummaryRemoved", DeletedCount.ToString()));
        }
        if (UnchangedCount > 0)
        {
            parts.Add(translationSource.GetString("SettingsImportSummaryUnchanged", UnchangedCount.ToString()));
        }
        if (RetainedCount > 0)
        {
            parts.Add(translationSource.GetString("SettingsImportSummaryRetained", RetainedCount.ToString()));
        }
        if (SkippedCount > 0)
        {
            parts.Add(translationSource.GetString("SettingsImportSummarySkipped", SkippedCount.ToString()));
        }

        // The no-changes text is used only when every count is zero and no part was added.
        return parts.Count == 0
            ? translationSource["SettingsImportSummaryNoChanges"]
            : string.Join(", ", parts);
    }

    /// <summary>
    /// Domains without a case here show their enum member name, untranslated.
    /// </summary>
    private static string GetDomainName(
        TranslationSource translationSource,
        SettingsPackageContentType domain
    ) => domain switch
    {
        SettingsPackageContentType.FileSettings => translationSource["FileSettings"],
        SettingsPackageContentType.InstrumentationSettings => translationSource["InstrumentationSettings"],
        SettingsPackageContentType.ApisSettings => translationSource["ApisSettings"],
        SettingsPackageContentType.PaginationSettings => translationSource["PaginationSettings"],
        SettingsPackageContentType.InstrumentsAndSections => translationSource["SettingsImportDomainInstrumentsAndSections"],
        SettingsPackageContentType.Printing => translationSource["SettingsImportDomainPrinting"],
        SettingsPackageContentType.PageTemplateSettings => translationSource["PageTemplateSettings"],
        _ => domain.ToString()
    };
}
