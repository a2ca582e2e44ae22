/*
 * Backs the import preview: it shows where the package came from, one entry per settings domain,
 * the warnings and errors, and the options the user picks before importing. The constructor builds
 * all of this from the plan once, and afterwards only the domain selections and the two opt-in
 * flags change. Each domain's IsSelected changes are relayed as change notices for the derived
 * selection properties. ToImportOptions then reads the final choices into the options for the
 * import.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using rallezo.Lang;
using rallezo.Services.SettingsExchange.Models;
using ReactiveUI;

namespace rallezo.ViewModels.Settings.Transfer;

public sealed class SettingsImportPreviewViewModel : ViewModelBase
{
    private readonly SettingsImportPlan _plan;
    private bool _importCredentials;
    private bool _importPrinterDriverSettings;

    public SettingsImportPreviewViewModel(
        TranslationSource translationSource,
        SettingsImportPlan plan,
        string fileName
    )
    {
        _plan = plan;
        FileName = fileName;
        CreatedByVersion = plan.Package.Manifest.ApplicationVersion;
        // Converts the stored UTC time to local time and formats it with the "g" short date and
        // time pattern of the current translation culture. The format version uses the invariant
        // culture so it reads the same in every language.
        CreatedUtc = plan
            .Package.Manifest.CreatedUtc.ToLocalTime()
            .ToString("g", translationSource.CurrentCulture);
        FormatVersion = plan.Package.Manifest.FormatVersion.ToString(
            System.Globalization.CultureInfo.InvariantCulture
        );

        // Domains come from the manifest's content list, not from the items. A listed domain with
        // no items gets an empty group, and items in an unlisted domain are never shown. Duplicate
        // entries are dropped, and unknown domains sort last.
        var itemsByDomain = plan.Items.ToLookup(item => item.Domain);
        DomainPlans = new ObservableCollection<SettingsImportPlanDomainViewModel>(
            plan
                .Package.Manifest.Contents.Distinct()
                .OrderBy(GetDomainSortOrder)
                .Select(domain => new SettingsImportPlanDomainViewModel(
                    translationSource,
                    domain,
                    itemsByDomain[domain]
                ))
        );
        foreach (var domain in DomainPlans)
        {
            // SelectAllDomains, HasSelectedDomains and CanImport are computed on each read, so
            // without relaying IsSelected changes the bound controls would not refresh.
            domain.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName != nameof(SettingsImportPlanDomainViewModel.IsSelected))
                {
                    return;
                }

                this.RaisePropertyChanged(nameof(SelectAllDomains));
                this.RaisePropertyChanged(nameof(HasSelectedDomains));
                this.RaisePropertyChanged(nameof(CanImport));
            };
        }
        ToggleAllDomainsCommand = ReactiveCommand.Create(() =>
        {
            // A mixed selection (null) counts as not all selected, so the command selects
            // everything, and only when every domain is selected does it clear them all. With
            // three domains and one selected, value becomes true and all three end up selected.
            var value = !(SelectAllDomains ?? false);
            foreach (var domain in DomainPlans)
            {
                domain.IsSelected = value;
            }
        });
        // Printer compatibility warnings go to their own collection and every other warning stays
        // here, so each warning appears in exactly one of the two.
        Warnings = new ObservableCollection<SettingsImportPreviewIssueViewModel>(
            plan.Warnings.Where(issue =>
                issue.Category != SettingsImportIssueCategory.PrinterCompatibility
            )
            .Select(issue => new SettingsImportPreviewIssueViewModel(translationSource, issue))
        );
        PrinterCompatibilityWarnings =
            new ObservableCollection<SettingsImportPreviewIssueViewModel>(
                plan.Warnings.Where(issue =>
                        issue.Category == SettingsImportIssueCategory.PrinterCompatibility
                    )
                    .Select(issue => new SettingsImportPreviewIssueViewModel(
                        translationSource,
                        issue
                    ))
            );
        Errors = new ObservableCollection<SettingsImportPreviewIssueViewModel>(
            plan.Errors.Select(issue => new SettingsImportPreviewIssueViewModel(
                translationSource,
                issue
            ))
        );
        CanImportCredentials = plan.Package.Manifest.ContainsCredentials;
        CanImportPrinterDriverSettings = plan.Package.Manifest.ContainsPrinterDriverSettings;
        // Both opt-in flags start on whenever the package carries that data.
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
    /// Importing needs both the plan's own permission and at least one selected domain.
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
    /// Fixes the display order of domains. OrderBy is stable, so domains that share 999 keep their
    /// manifest order.
    /// </summary>
    private static int GetDomainSortOrder(SettingsPackageContentType domain) => domain switch
    {
        SettingsPackageContentType.FileSettings => 0,
        SettingsPackageContentType.InstrumentationSettings => 1,
        SettingsPackageContentType.ApisSettings => 2,
        SettingsPackageContentType.PaginationSettings => 3,
        SettingsPackageContentType.InstrumentsAndSections => 4,
        SettingsPackageContentType.Printing => 5,
        SettingsPackageContentType.PageTemplateSettings => 6,
        _ => 999
    };

    /// <summary>
    /// Credentials are imported only when ApisSettings is selected, and printer driver settings
    /// only when Printing is selected, whatever the flags say. For example, ImportCredentials true
    /// with ApisSettings cleared yields false.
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
            ImportCredentials = selectedDomains.Contains(SettingsPackageContentType.ApisSettings)
                && ImportCredentials,
            ImportPrinterDriverSettings = selectedDomains.Contains(SettingsPackageContentType.Printing)
                && ImportPrinterDriverSettings
        };
    }

    public bool? SelectAllDomains
    {
        get
        {
            // This check comes first because All is true on an empty list, which would otherwise
            // report every domain as selected.
            if (DomainPlans.Count == 0)
            {
                return false;
            }

            if (DomainPlans.All(domain => domain.IsSelected))
            {
                return true;
            }

            if (DomainPlans.All(domain => !domain.IsSelected))
            {
                return false;
            }

            // Null marks a partial selection, some domains selected and some not.
            return null;
        }
    }

    public bool HasSelectedDomains => DomainPlans.Any(domain => domain.IsSelected);
    public ReactiveCommand<Unit, Unit> ToggleAllDomainsCommand { get; }
}
