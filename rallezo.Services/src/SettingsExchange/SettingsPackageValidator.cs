/*
 * Validates an imported settings bundle and builds a preview without applying anything. Validate
 * runs a fixed sequence: it checks the manifest header, adds one summary for each settings area
 * that is present, checks the printing area for internal conflicts, compares the areas the
 * manifest declares with what is actually included, and finally flags declared credentials. The
 * static helpers share no state. They only append to three lists (errors, warnings and area
 * summaries), which are returned together in one SettingsImportPreview.
 */
using System.Collections.Generic;
using System.Linq;
using rallezo.Domain.Entities;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange;

public sealed class SettingsPackageValidator : ISettingsPackageValidator
{
    /// <summary>
    /// Manifest and Contents are dereferenced without null checks, so callers must supply both;
    /// only the package itself is guarded. The order of the Add...Summary calls fixes the order of
    /// Domains in the preview.
    /// </summary>
    public SettingsImportPreview Validate(SettingsPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);

        var warnings = new List<SettingsImportIssue>();
        var errors = new List<SettingsImportIssue>();
        var domains = new List<SettingsImportDomainSummary>();

        // Manifest problems are recorded but do not stop the later checks, so a bundle with a bad
        // header still gets area summaries and printing findings in its preview.
        ValidateManifest(package.Manifest, errors);
        AddFileNamingSummary(package.Contents, domains);
        AddInstrumentationSummary(package.Contents, domains);
        AddIntegrationSummary(package, domains);
        AddPaginationSummary(package.Contents, domains);
        AddInstrumentLibrarySummary(package.Contents, domains);
        AddPrintingSummary(package.Contents, domains);
        AddPageTemplateSummary(package.Contents, domains);
        ValidatePrinting(package.Contents, errors);
        ValidatePackageContentsMatchManifest(package.Manifest, package.Contents, warnings);

        // This warning follows the manifest's flag only; the integration strings in the contents
        // are not inspected.
        if (package.Manifest.ContainsCredentials)
            warnings.Add(new SettingsImportIssue
            {
                Severity = SettingsImportIssueSeverity.Warning,
                MessageKey = "SettingsImportContainsCredentials"
            });

        return new SettingsImportPreview
        {
            Manifest = package.Manifest,
            Domains = domains,
            Warnings = warnings,
            Errors = errors
        };
    }

    /// <summary>
    /// Both checks run independently, so a bundle with a wrong format name and a non-positive
    /// version yields two errors. The format comparison is ordinal and case-sensitive, a null
    /// Format also fails it, and no upper bound on the version is checked.
    /// </summary>
    private static void ValidateManifest(
        SettingsPackageManifest manifest,
        ICollection<SettingsImportIssue> errors)
    {
        if (!string.Equals(manifest.Format, "rallezo.settings", StringComparison.Ordinal))
            errors.Add(new SettingsImportIssue
            {
                Severity = SettingsImportIssueSeverity.Error,
                MessageKey = "SettingsImportInvalidPackageFormat"
            });

        if (manifest.FormatVersion <= 0)
            errors.Add(new SettingsImportIssue
            {
                Severity = SettingsImportIssueSeverity.Error,
                MessageKey = "SettingsImportInvalidPackageVersion"
            });
    }

    private static void AddFileNamingSummary(
        SettingsPackageContents contents,
        ICollection<SettingsImportDomainSummary> domains)
    {
        // Every Add...Summary helper returns early like this, so an omitted area has no entry in
        // Domains. File naming counts only its profiles; naming groups and components are not
        // counted.
        if (contents.FileNaming is null) return;

        domains.Add(new SettingsImportDomainSummary
        {
            Domain = SettingsPackageContentType.FileNaming,
            ItemCount = contents.FileNaming.Profiles.Count,
            SummaryKey = "SettingsImportFileNamingSummary",
            SummaryParameters = [contents.FileNaming.Profiles.Count.ToString()]
        });
    }

    private static void AddInstrumentationSummary(
        SettingsPackageContents contents,
        ICollection<SettingsImportDomainSummary> domains)
    {
        if (contents.Instrumentation is null) return;

        domains.Add(new SettingsImportDomainSummary
        {
            Domain = SettingsPackageContentType.Instrumentation,
            ItemCount = contents.Instrumentation.QuickInstrumentations.Count,
            SummaryKey = "SettingsImportInstrumentationSummary",
            SummaryParameters = [contents.Instrumentation.QuickInstrumentations.Count.ToString()]
        });
    }

    /// <summary>
    /// ItemCount is a fixed three, the number of provider settings records an
    /// IntegrationSettingsDto always carries. The summary key switches to the credentials variant
    /// when the manifest declares credentials.
    /// </summary>
    private static void AddIntegrationSummary(
        SettingsPackage package,
        ICollection<SettingsImportDomainSummary> domains)
    {
        if (package.Contents.Integrations is null) return;

        domains.Add(new SettingsImportDomainSummary
        {
            Domain = SettingsPackageContentType.Integrations,
            ItemCount = 3,
            SummaryKey = package.Manifest.ContainsCredentials
                ? "SettingsImportIntegrationsWithCredentialsSummary"
                : "SettingsImportIntegrationsSummary"
        });
    }

    /// <summary>
    /// Pagination is a single settings record, so it always counts as one item and has no summary
    /// parameters.
    /// </summary>
    private static void AddPaginationSummary(
        SettingsPackageContents contents,
        ICollection<SettingsImportDomainSummary> domains)
    {
        if (contents.Pagination is null) return;

        domains.Add(new SettingsImportDomainSummary
        {
            Domain = SettingsPackageContentType.Pagination,
            ItemCount = 1,
            SummaryKey = "SettingsImportPaginationSummary"
        });
    }

    /// <summary>
    /// ItemCount adds three counts, and SummaryParameters keeps them separate. For example, 2
    /// families, 5 sections and 10 instruments give ItemCount 17 and parameters "2", "5", "10".
    /// Ensembles are not counted.
    /// </summary>
    private static void AddInstrumentLibrarySummary(
        SettingsPackageContents contents,
        ICollection<SettingsImportDomainSummary> domains)
    {
        if (contents.InstrumentLibrary is null) return;

        domains.Add(new SettingsImportDomainSummary
        {
            Domain = SettingsPackageContentType.InstrumentsAndSections,
            ItemCount = contents.InstrumentLibrary.Families.Count
                        + contents.InstrumentLibrary.Sections.Count
                        + contents.InstrumentLibrary.Instruments.Count,
            SummaryKey = "SettingsImportInstrumentsAndSectionsSummary",
            SummaryParameters =
            [
                contents.InstrumentLibrary.Families.Count.ToString(),
                contents.InstrumentLibrary.Sections.Count.ToString(),
                contents.InstrumentLibrary.Instruments.Count.ToString()
            ]
        });
    }

    /// <summary>
    /// Follows the same pattern as the instrument library: papers, section defaults and
    /// configurations are summed for ItemCount and passed separately as parameters.
    /// </summary>
    private static void AddPrintingSummary(
        SettingsPackageContents contents,
        ICollection<SettingsImportDomainSummary> domains)
    {
        if (contents.Printing is null) return;

        domains.Add(new SettingsImportDomainSummary
        {
            Domain = SettingsPackageContentType.Printing,
            ItemCount = contents.Printing.Papers.Count
                        + contents.Printing.SectionDefaults.Count
                        + contents.Printing.Configurations.Count,
            SummaryKey = "SettingsImportPrintingSummary",
            SummaryParameters =
            [
                contents.Printing.Papers.Count.ToString(),
                contents.Printing.SectionDefaults.Count.ToString(),
                contents.Printing.Configurations.Count.ToString()
            ]
        });
    }

    private static void AddPageTemplateSummary(
        SettingsPackageContents contents,
        ICollection<SettingsImportDomainSummary> domains)
    {
        if (contents.PageTemplates is null) return;

        domains.Add(new SettingsImportDomainSummary
        {
            Domain = SettingsPackageContentType.PageTemplates,
            ItemCount = contents.PageTemplates.Templates.Count,
            SummaryKey = "SettingsImportTemplatesSummary",
            SummaryParameters = [contents.PageTemplates.Templates.Count.ToString()]
        });
    }

    /// <summary>
    /// Checks references inside the printing area against the bundle's own papers only, not against
    /// settings that already exist.
    /// </summary>
    private static void ValidatePrinting(
        SettingsPackageContents contents,
        ICollection<SettingsImportIssue> errors)
    {
        var printing = contents.Printing;
        if (printing is null) return;

        var paperIds = printing.Papers
            .Select(paper => paper.Id)
            .ToHashSet();

        // A count mismatch means at least one Id repeats. It yields a single error however many
        // duplicates there are; for example, Ids A, A, B give a set of 2 against 3 papers.
        if (paperIds.Count != printing.Papers.Count)
            errors.Add(new SettingsImportIssue
            {
                Severity = SettingsImportIssueSeverity.Error,
                MessageKey = "SettingsImportDuplicatePaperIds"
            });

        // Each section default whose PaperId is not among the bundle's papers adds its own error,
        // which names that default.
        foreach (var sectionDefault in printing.SectionDefaults)
        {
            if (paperIds.Contains(sectionDefault.PaperId))
                continue;

            errors.Add(new SettingsImportIssue
            {
                Severity = SettingsImportIssueSeverity.Error,
                MessageKey = "SettingsImportSectionDefaultMissingPaper",
                MessageParameters = [sectionDefault.Name]
            });
        }

        // Tracks the (paper, print type) pairs already seen. The first occurrence of a pair is
        // accepted, and each later repeat adds one error.
        var configurationKeys = new HashSet<(Guid PaperId, PrintType PrintType)>();
        foreach (var configuration in printing.Configurations)
        {
            if (!paperIds.Contains(configuration.PaperId))
                errors.Add(new SettingsImportIssue
                {
                    Severity = SettingsImportIssueSeverity.Error,
                    MessageKey = "SettingsImportPrintConfigurationMissingPaper",
                    MessageParameters = [configuration.PrintType.ToString()]
                });

            // One configuration can raise both a missing-paper error and a duplicate error,
            // because the two checks do not exclude each other.
            if (!configurationKeys.Add((configuration.PaperId, configuration.PrintType)))
                errors.Add(new SettingsImportIssue
                {
                    Severity = SettingsImportIssueSeverity.Error,
                    MessageKey = "SettingsImportDuplicatePrintConfiguration"
                });
        }
    }

    /// <summary>
    /// Runs the mismatch check once per settings area, pairing each content property with its
    /// content type.
    /// </summary>
    private static void ValidatePackageContentsMatchManifest(
        SettingsPackageManifest manifest,
        SettingsPackageContents contents,
        ICollection<SettingsImportIssue> warnings)
    {
        WarnIfManifestClaimsMissingContent(manifest, contents.FileNaming,
            SettingsPackageContentType.FileNaming, warnings);
        WarnIfManifestClaimsMissingContent(manifest, contents.Instrumentation,
            SettingsPackageContentType.Instrumentation, warnings);
        WarnIfManifestClaimsMissingContent(manifest, contents.Integrations,
            SettingsPackageContentType.Integrations, warnings);
        WarnIfManifestClaimsMissingContent(manifest, contents.Pagination,
            SettingsPackageContentType.Pagination, warnings);
        WarnIfManifestClaimsMissingContent(manifest, contents.InstrumentLibrary,
            SettingsPackageContentType.InstrumentsAndSections, warnings);
        WarnIfManifestClaimsMissingContent(manifest, contents.Printing,
            SettingsPackageContentType.Printing, warnings);
        WarnIfManifestClaimsMissingContent(manifest, contents.PageTemplates,
            SettingsPackageContentType.PageTemplates, warnings);
    }

    /// <summary>
    /// Warns only when the manifest declares an area whose content is null; an area that is
    /// included without being declared produces nothing. The content parameter is typed as object
    /// because only its nullness matters.
    /// </summary>
    private static void WarnIfManifestClaimsMissingContent(
        SettingsPackageManifest manifest,
        object? content,
        SettingsPackageContentType type,
        ICollection<SettingsImportIssue> warnings)
    {
        if (!manifest.Contents.Contains(type) || content is not null) return;

        warnings.Add(new SettingsImportIssue
        {
            Severity = SettingsImportIssueSeverity.Warning,
            MessageKey = "SettingsImportManifestContentMismatch",
            MessageParameters = [type.ToString()]
        });
    }
}
