/*
 * Turns an import plan into bindable state for the preview: package details, one selectable row
 * per package domain, general warnings, printer-compatibility warnings and errors. Each row's
 * IsSelected change re-raises the select-all, selection and CanImport properties and recomputes
 * which general warnings are visible, because some warnings apply only while their area is
 * unselected. ToImportOptions reads the selection back out, tying credentials and printer driver
 * settings to their domains. The tree node class builds read-only nodes for plan items and their
 * field changes through two factory methods.
 */
using rallezo.Lang;
using rallezo.Services.SettingsExchange.Models;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;

namespace rallezo.ViewModels.Settings.Transfer;

public sealed class SettingsImportPreviewViewModel : ViewModelBase
{
    private readonly TranslationSource          _translationSource;
    private readonly SettingsImportPlan         _plan;
    /// <summary>
    /// Last list placed into Warnings, kept so RefreshWarnings can skip rebuilding the collection
    /// when the visible set has not changed.
    /// </summary>
    private          IReadOnlyList<SettingsImportIssue> _shownWarnings;
    private          bool                              _importCredentials;
    private          bool                              _importPrinterDriverSettings;

    public SettingsImportPreviewViewModel(TranslationSource translationSource,
                                          SettingsImportPlan plan,
                                          string fileName)
    {
        _plan           = plan;
        FileName        = fileName;
        CreatedByVersion = plan.Package.Manifest.ApplicationVersion;
        CreatedUtc       = plan.Package.Manifest.CreatedUtc.ToLocalTime().ToString("g", translationSource.CurrentCulture);
        FormatVersion    = plan.Package.Manifest.FormatVersion.ToString(CultureInfo.InvariantCulture);
        // The lookup's indexer yields an empty sequence for a missing key, so a domain listed in
        // the manifest with no plan items still gets a row, just with no items.
        var itemsByDomain = plan.Items.ToLookup(item => item.Domain);
        // Distinct keeps a domain listed twice in the manifest from getting two rows; domains
        // without a rank sort last at 999, and the stable OrderBy keeps their manifest order among
        // themselves.
        DomainPlans = new ObservableCollection<SettingsImportPlanDomainViewModel>(
            plan.Package.Manifest.Contents
                .Distinct()
                .OrderBy(GetDomainSortOrder)
                .Select(domain => new SettingsImportPlanDomainViewModel(translationSource,
                                                                         domain,
                                                                         itemsByDomain[domain])));
        foreach (var domainPlan in DomainPlans)
        {
            // Only IsSelected changes matter here; any other row property change is ignored.
            domainPlan.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName != nameof(SettingsImportPlanDomainViewModel.IsSelected))
                    return;

                this.RaisePropertyChanged(nameof(SelectAllDomains));
                this.RaisePropertyChanged(nameof(HasSelectedDomains));
                this.RaisePropertyChanged(nameof(CanImport));
                RefreshWarnings();
            };
        }
        // Selects every row unless all are already selected, in which case it clears them all:
        // with 2 of 3 selected, SelectAllDomains is null, select becomes true and all three end up
        // selected.
        ToggleAllDomainsCommand = ReactiveCommand.Create(() =>
        {
            var select = !(SelectAllDomains ?? false);
            foreach (var domainPlan in DomainPlans)
                domainPlan.IsSelected = select;
        });
        _translationSource = translationSource;
        // Must run after DomainPlans is assigned, since ShownWarnings reads the rows' selection.
        _shownWarnings     = ShownWarnings();
        Warnings = new ObservableCollection<SettingsImportPreviewIssueViewModel>(
            _shownWarnings.Select(issue => new SettingsImportPreviewIssueViewModel(translationSource, issue)));
        // Printer-compatibility warnings always form their own list and are never subject to
        // domain selection.
        PrinterCompatibilityWarnings = new ObservableCollection<SettingsImportPreviewIssueViewModel>(
            plan.Warnings.Where(issue => issue.Category == SettingsImportIssueCategory.PrinterCompatibility)
                         .Select(issue => new SettingsImportPreviewIssueViewModel(translationSource, issue)));
        Errors = new ObservableCollection<SettingsImportPreviewIssueViewModel>(
            plan.Errors.Select(issue => new SettingsImportPreviewIssueViewModel(translationSource, issue)));
        // Both optional areas start checked whenever the manifest says the package holds them.
        CanImportCredentials = plan.Package.Manifest.ContainsCredentials;
        CanImportPrinterDriverSettings = plan.Package.Manifest.ContainsPrinterDriverSettings;
        ImportCredentials = CanImportCredentials;
        ImportPrinterDriverSettings = CanImportPrinterDriverSettings;
    }

    public string FileName { get; }
    public string CreatedByVersion { get; }
    public string CreatedUtc { get; }
    public string FormatVersion { get; }
    public ObservableCollection<SettingsImportPlanDomainViewModel> DomainPlans { get; }
    public ObservableCollection<SettingsImportPreviewIssueViewModel> Warnings { get; }
    public ObservableCollection<SettingsImportPreviewIssueViewModel> PrinterCompatibilityWarnings { get; }
    public ObservableCollection<SettingsImportPreviewIssueViewModel> Errors { get; }
    public bool HasWarnings => Warnings.Count > 0;
    public bool HasImportErrors => Errors.Count > 0;
    public bool HasPrinterCompatibilityWarnings => PrinterCompatibilityWarnings.Count > 0;
    /// <summary>
    /// Requires both the plan's own verdict and at least one selected domain.
    /// </summary>
    public bool CanImport => _plan.CanImport && HasSelectedDomains;
    public bool CanImportCredentials { get; }

    public bool ImportCredentials
    {
        get => _importCredentials;
        set => this.RaiseAndSetIfChanged(ref _importCredentials, value);
    }

    public bool CanImportPrinterDriverSettings { get; }

    public bool ImportPrinterDriverSettings
    {
        get => _importPrinterDriverSettings;
        set => this.RaiseAndSetIfChanged(ref _importPrinterDriverSettings, value);
    }

    /// <summary>
    /// Keeps non-printer warnings that have no UnlessSelected area, or whose area has no selected
    /// row; a warning tied to Integrations vanishes while the Integrations row is selected and
    /// returns when it is cleared, and one tied to an area with no row is always shown.
    /// </summary>
    private IReadOnlyList<SettingsImportIssue> ShownWarnings()
        => _plan.Warnings.Where(issue => issue.Category != SettingsImportIssueCategory.PrinterCompatibility
                            && (issue.UnlessSelected is not { } area
                                || !DomainPlans.Any(domain => domain.Domain == area && domain.IsSelected)))
                        .ToList();

    private void RefreshWarnings()
    {
        var shownWarnings = ShownWarnings();
        // Element-wise comparison with the previous list, so a selection change that leaves the
        // visible warnings unchanged does not recreate their view models.
        if (shownWarnings.SequenceEqual(_shownWarnings))
            return;

        _shownWarnings = shownWarnings;
        Warnings.Clear();
        foreach (var warning in shownWarnings)
            Warnings.Add(new SettingsImportPreviewIssueViewModel(_translationSource, warning));

        // HasWarnings is computed from the collection, so its change has to be raised by hand
        // after the rebuild.
        this.RaisePropertyChanged(nameof(HasWarnings));
    }

    /// <summary>
    /// Fixed display order for the known domains; any other value shares the last rank.
    /// </summary>
    private static int GetDomainSortOrder(SettingsPackageContentType domain)
        => domain switch
        {
            SettingsPackageContentType.FileNaming   => 0,
            SettingsPackageContentType.Instrumentation => 1,
            SettingsPackageContentType.Integrations => 2,
            SettingsPackageContentType.Pagination   => 3,
            SettingsPackageContentType.InstrumentsAndSections => 4,
            SettingsPackageContentType.Printing     => 5,
            SettingsPackageContentType.PageTemplates => 6,
            _                                       => 999
        };

    /// <summary>
    /// Credentials go through only when the Integrations domain is selected and the box is
    /// checked, and printer driver settings only with Printing selected: ImportCredentials true
    /// with Integrations unselected yields false.
    /// </summary>
    public SettingsImportOptions ToImportOptions()
    {
        var selectedDomains = DomainPlans
            .Where(domain => domain.IsSelected)
            .Select(domain => domain.Domain)
            .ToHashSet();
        return new SettingsImportOptions
        {
            SelectedDomains = selectedDomains,
            ImportCredentials = selectedDomains.Contains(SettingsPackageContentType.Integrations)
                                && ImportCredentials,
            ImportPrinterDriverSettings = selectedDomains.Contains(SettingsPackageContentType.Printing)
                                           && ImportPrinterDriverSettings
        };
    }

    public ReactiveCommand<Unit, Unit> ToggleAllDomainsCommand { get; }
    /// <summary>
    /// Tri-state for a select-all checkbox: true when every row is selected, false when none are or
    /// there are no rows, null when mixed; the empty check comes first because All would report
    /// true on no rows.
    /// </summary>
    public bool? SelectAllDomains
    {
        get
        {
            if (DomainPlans.Count == 0)
                return false;
            if (DomainPlans.All(domain => domain.IsSelected))
                return true;
            if (DomainPlans.All(domain => !domain.IsSelected))
                return false;
            return null;
        }
    }

    public bool HasSelectedDomains => DomainPlans.Any(domain => domain.IsSelected);
}

/// <summary>
/// Immutable tree node shown either as a plan item with child nodes or as a single field change
/// leaf; instances come only from the two factory methods.
/// </summary>
public sealed class SettingsImportTreeNodeViewModel
{
    private SettingsImportTreeNodeViewModel(string text,
                                            string fieldLabel,
                                            string changeText,
                                            bool isFieldChange,
                                            IReadOnlyList<SettingsImportTreeNodeViewModel> children)
    {
        Text = text;
        FieldLabel = fieldLabel;
        ChangeText = changeText;
        IsFieldChange = isFieldChange;
        Children = children;
        // Only plan items that have children start expanded; field changes are always leaves.
        IsExpanded = !isFieldChange && Children.Count > 0;
    }

    public string Text { get; }
    public string FieldLabel { get; }
    public string ChangeText { get; }
    public string? OldIconGlyph { get; private init; }
    public string? NewIconGlyph { get; private init; }
    public bool CanShowIconPreview { get; private init; }
    /// <summary>
    /// A field change shows its text only when no icon preview is available, so the two displays
    /// never appear together.
    /// </summary>
    public bool ShowTextChange => IsFieldChange && !CanShowIconPreview;
    public bool IsFieldChange { get; }
    public bool IsPlanItem => !IsFieldChange;
    public bool IsExpanded { get; set; }
    public IReadOnlyList<SettingsImportTreeNodeViewModel> Children { get; }

    /// <summary>
    /// Plan item nodes carry only a description, with empty field label and change text.
    /// </summary>
    public static SettingsImportTreeNodeViewModel ForPlanItem(string description,
                                                              IReadOnlyList<SettingsImportTreeNodeViewModel> children)
        => new(description, string.Empty, string.Empty, false, children);

    /// <summary>
    /// Field change nodes leave Text empty and copy the label, change text and icon preview data
    /// from the change; they never have children.
    /// </summary>
    public static SettingsImportTreeNodeViewModel ForFieldChange(SettingsImportFieldChangeViewModel change)
        => new(string.Empty, change.Label, change.ChangeText, true, Array.Empty<SettingsImportTreeNodeViewModel>())
        {
            OldIconGlyph = change.OldIconGlyph,
            NewIconGlyph = change.NewIconGlyph,
            CanShowIconPreview = change.CanShowIconPreview
        };
}
