/*
 * Builds an import preview for a settings package by collecting errors, warnings and per-domain
 * summaries into a SettingsImportPreview instead of throwing on content problems. Each domain that
 * is present in the contents adds one summary; null domains are skipped. Errors come from the
 * manifest check and from cross-references within the printing settings. Warnings come from
 * domains the manifest lists but the contents lack, and from the credentials flag.
 */
using System.Collections.Generic;
using System.Linq;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange;

public sealed class SettingsPackageValidator : ISettingsPackageValidator
{
    public SettingsImportPreview Validate(SettingsPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);

        List<SettingsImportIssue> warnings = [];
        List<SettingsImportIssue> errors = [];
        List<SettingsImportDomainSummary> domains = [];

        // Summaries are appended in the order of these calls, and that order becomes the order of
        // Domains in the preview.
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

        // This is added after the mismatch warnings, so when present it is the last warning.
        if (package.Manifest.ContainsCredentials)
        {
            warnings.Add(new SettingsImportIssue
            {
                Severity = SettingsImportIssueSeverity.Warning,
                MessageKey = "SettingsImportContainsCredentials"
            });
        }

        return new SettingsImportPreview
        {
            Manifest = package.Manifest,
            Domains = domains,
            Warnings = warnings,
            Errors = errors
        };
    }

    /// <summary>
    /// Uses the same format string test as the migrator but records an error instead of throwing.
    /// Only versions of zero or below are flagged here, so a version above 1 passes this check.
    /// </summary>
    private static void ValidateManifest(
        SettingsPackageManifest manifest,
        ICollection<SettingsImportIssue> errors)
    {
        if (!string.Equals(manifest.Format, "rallezo.settings", StringComparison.Ordinal))
        {
            errors.Add(new SettingsImportIssue
            {
                Severity = SettingsImportIssueSeverity.Error,
                MessageKey = "SettingsImportInvalidPackageFormat"
            });
        }

        if (manifest.FormatVersion <= 0)
        {
            errors.Add(new SettingsImportIssue
            {
                Severity = SettingsImportIssueSeverity.Error,
                MessageKey = "SettingsImportInvalidPackageVersion"
            });
        }
    }

    /// <summary>
    /// Counts only the Components list: for example, 6 components give an ItemCount of 6 and the
    /// parameter "6".
    /// </summary>
    private static void AddFileNamingSummary(
        SettingsPackageContents contents,
        ICollection<SettingsImportDomainSummary> domains)
    {
        if (contents.FileNaming is null)
        {
            return;
        }

        domains.Add(new SettingsImportDomainSummary
        {
            Domain = SettingsPackageContentType.FileNaming,
            ItemCount = contents.FileNaming.Components.Count,
            SummaryKey = "SettingsImportFileNamingSummary",
            SummaryParameters = [contents.FileNaming.Components.Count.ToString()]
        });
    }

    private static void AddInstrumentationSummary(
        SettingsPackageContents contents,
        ICollection<SettingsImportDomainSummary> domains)
    {
        if (contents.Instrumentation is null)
        {
            return;
        }

        domains.Add(new SettingsImportDomainSummary
        {
            Domain = SettingsPackageContentType.Instrumentation,
            ItemCount = contents.Instrumentation.QuickInstrumentations.Count,
            SummaryKey = "SettingsImportInstrumentationSummary",
            SummaryParameters = [contents.Instrumentation.QuickInstrumentations.Count.ToString()]
        });
    }

    /// <summary>
    /// ItemCount is fixed at 3, matching the three provider settings objects in
    /// IntegrationSettingsDto, and no summary parameters are set. The summary key depends on the
    /// manifest's credentials flag.
    /// </summary>
    private static void AddIntegrationSummary(
        SettingsPackage package,
        ICollection<SettingsImportDomainSummary> domains)
    {
        if (package.Contents.Integrations is null)
        {
            return;
        }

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
    /// Pagination is a single settings object, so ItemCount is always 1 and there are no
    /// parameters.
    /// </summary>
    private static void AddPaginationSummary(
        SettingsPackageContents contents,
        ICollection<SettingsImportDomainSummary> domains)
    {
        if (contents.Pagination is null)
        {
            return;
        }

        domains.Add(new SettingsImportDomainSummary
        {
            Domain = SettingsPackageContentType.Pagination,
            ItemCount = 1,
            SummaryKey = "SettingsImportPaginationSummary"
        });
    }

    /// <summary>
    /// ItemCount adds the three lists together, while the parameters keep them separate. For
    /// example, 4 families, 12 sections and 30 instruments give an ItemCount of 46 and the
    /// parameters "4", "12", "30".
    /// </summary>
    private static void AddInstrumentLibrarySummary(
        SettingsPackageContents contents,
        ICollection<SettingsImportDomainSummary> domains)
    {
        if (contents.InstrumentLibrary is null)
        {
            return;
        }

        domains.Add(new SettingsImportDomainSummary
        {
            Domain = SettingsPackageContentType.InstrumentsAndSections,
            ItemCount = contents.InstrumentLibrary.Families.Count +
                        contents.InstrumentLibrary.Sections.Count +
                        contents.InstrumentLibrary.Instruments.Count,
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
    /// configurations are added together for ItemCount and passed separately as parameters.
    /// </summary>
    private static void AddPrintingSummary(
        SettingsPackageContents contents,
        ICollection<SettingsImportDomainSummary> domains)
    {
        if (contents.Printing is null)
        {
            return;
        }

        domains.Add(new SettingsImportDomainSummary
        {
            Domain = SettingsPackageContentType.Printing,
            ItemCount = contents.Printing.Papers.Count +
                        contents.Printing.SectionDefaults.Count +
                        contents.Printing.Configurations.Count,
            SummaryKey = "SettingsImportPrintingSummary",
            SummaryParameters =
            [
                contents.Printing.Papers.Count.ToString(),
                contents.Printing.SectionDefaults.Count.ToString(),
                contents.Printing.Configurations.Count.ToString()
            ]
        });
    }

    /// <summary>
    /// Only Templates are counted; the number of TemplateTypes does not affect the summary.
    /// </summary>
    private static void AddPageTemplateSummary(
        SettingsPackageContents contents,
        ICollection<SettingsImportDomainSummary> domains)
    {
        if (contents.PageTemplates is null)
        {
            return;
        }

        domains.Add(new SettingsImportDomainSummary
        {
            Domain = SettingsPackageContentType.PageTemplates,
            ItemCount = contents.PageTemplates.Templates.Count,
            SummaryKey = "SettingsImportTemplatesSummary",
            SummaryParameters = [contents.PageTemplates.Templates.Count.ToString()]
        });
    }

    /// <summary>
    /// Checks references within the printing settings. Paper ids must be unique, and every section
    /// default and print configuration must point to a paper in the same package. Each paper may
    /// have at most one configuration per print type.
    /// </summary>
    private static void ValidatePrinting(
        SettingsPackageContents contents,
        ICollection<SettingsImportIssue> errors)
    {
        PrintingSettingsDto? printing = contents.Printing;
        if (printing is null)
        {
            return;
        }

        HashSet<Guid> papers = printing.Papers
            .Select(paper => paper.Id)
            .ToHashSet();

        // Comparing the set size with the list size detects duplicates but reports them only once.
        // For example, ids A, A, B, B give a set of 2 against 4 papers and produce a single error.
        if (papers.Count != printing.Papers.Count)
        {
            errors.Add(new SettingsImportIssue
            {
                Severity = SettingsImportIssueSeverity.Error,
                MessageKey = "SettingsImportDuplicatePaperIds"
            });
        }

        // Adds one error for each section default whose PaperId is not among the papers, using the
        // default's Name as the message parameter.
        foreach (SectionPrintDefaultDto sectionDefault in printing.SectionDefaults)
        {
            if (!papers.Contains(sectionDefault.PaperId))
            {
                errors.Add(new SettingsImportIssue
                {
                    Severity = SettingsImportIssueSeverity.Error,
                    MessageKey = "SettingsImportSectionDefaultMissingPaper",
                    MessageParameters = [sectionDefault.Name]
                });
            }
        }

        // Keys pair a paper with a print type, so one paper can have several configurations as
        // long as their print types differ.
        HashSet<(Guid PaperId, Domain.Entities.PrintType PrintType)> configurationKeys = [];
        foreach (PrintConfigurationDto configuration in printing.Configurations)
        {
            // This check and the duplicate check below are independent, so one configuration can
            // produce both errors.
            if (!papers.Contains(configuration.PaperId))
            {
                errors.Add(new SettingsImportIssue
                {
                    Severity = SettingsImportIssueSeverity.Error,
                    MessageKey = "SettingsImportPrintConfigurationMissingPaper",
                    MessageParameters = [configuration.PrintType.ToString()]
                });
            }

            // HashSet.Add returns false for a key that has already been seen. So three
            // configurations with the same paper and print type produce two errors.
            if (!configurationKeys.Add((configuration.PaperId, configuration.PrintType)))
            {
                errors.Add(new SettingsImportIssue
                {
                    Severity = SettingsImportIssueSeverity.Error,
                    MessageKey = "SettingsImportDuplicatePrintConfiguration"
                });
            }
        }
    }

    /// <summary>
    /// Only one direction is checked: a domain listed in the manifest but null in the contents
    /// produces a warning. Content that is present but not listed produces nothing.
    /// </summary>
    private static void ValidatePackageContentsMatchManifest(
        SettingsPackageManifest manifest,
        SettingsPackageContents contents,
        ICollection<SettingsImportIssue> warnings)
    {
        WarnIfManifestClaimsMissingContent(
            manifest,
            contents.FileNaming,
            SettingsPackageContentType.FileNaming,
            warnings);

        WarnIfManifestClaimsMissingContent(
            manifest,
            contents.Instrumentation,
            SettingsPackageContentType.Instrumentation,
            warnings);

        WarnIfManifestClaimsMissingContent(
            manifest,
            contents.Integrations,
            SettingsPackageContentType.Integrations,
            warnings);

        WarnIfManifestClaimsMissingContent(
            manifest,
            contents.Pagination,
            SettingsPackageContentType.Pagination,
            warnings);

        WarnIfManifestClaimsMissingContent(
            manifest,
            contents.InstrumentLibrary,
            SettingsPackageContentType.InstrumentsAndSections,
            warnings);

        WarnIfManifestClaimsMissingContent(
            manifest,
            contents.Printing,
            SettingsPackageContentType.Printing,
            warnings);

        WarnIfManifestClaimsMissingContent(
            manifest,
            contents.PageTemplates,
            SettingsPackageContentType.PageTemplates,
            warnings);
    }

    /// <summary>
    /// The content is taken as object so that any domain DTO can be passed; only whether it is null
    /// matters. The warning's parameter is the content type's enum name.
    /// </summary>
    private static void WarnIfManifestClaimsMissingContent(
        SettingsPackageManifest manifest,
        object? content,
        SettingsPackageContentType type,
        ICollection<SettingsImportIssue> warnings)
    {
        if (manifest.Contents.Contains(type) && content is null)
        {
            warnings.Add(new SettingsImportIssue
            {
                Severity = SettingsImportIssueSeverity.Warning,
                MessageKey = "SettingsImportManifestContentMismatch",
                MessageParameters = [type.ToString()]
            });
        }
    }
}
