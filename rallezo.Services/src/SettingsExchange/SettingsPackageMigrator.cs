/*
 * Checks an imported package's format and version, and upgrades version-1 packages to version 2.
 * MigrateToCurrent rejects foreign formats and newer versions, passes version 1 through
 * MigrateV1ToV2, and returns only packages that end at version 2. The upgrade rebuilds the changed
 * settings sections through helpers, keeps the other sections as they are, and stamps a copied
 * manifest with version 2.
 */
using System.IO;
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Conversion;
using rallezo.Services.Editor.Models;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Templates;
using rallezo.Services.Settings;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange;

/// <summary>
/// Migrates settings packages to the current package format.
/// </summary>
public sealed class SettingsPackageMigrator : ISettingsPackageMigrator
{
    public SettingsPackage MigrateToCurrent(SettingsPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);

        // The comparison is ordinal, so a format name that differs only in case is rejected.
        if (!string.Equals(package.Manifest.Format, "rallezo.settings", StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"Unsupported package format '{package.Manifest.Format}'.");
        }

        // Newer packages are refused before any migration, so they are never partly interpreted.
        if (package.Manifest.FormatVersion > SettingsPackageBuilder.CurrentFormatVersion)
        {
            throw new InvalidDataException(
                "This settings package was created by a newer version of RALLEZO.");
        }

        if (package.Manifest.FormatVersion == 1)
        {
            package = MigrateV1ToV2(package);
        }

        // Version 1 has already become 2 by this point. A version such as 0 skipped both checks
        // above and is rejected here.
        return package.Manifest.FormatVersion == SettingsPackageBuilder.CurrentFormatVersion
            ? package
            : throw new InvalidDataException(
                $"Settings package version '{package.Manifest.FormatVersion}' " +
                $"is not supported by this version of RALLEZO.");
    }

    /// <summary>
    /// The package is assumed to be version 1 and is not checked. Sections that were null stay
    /// null. Integrations, pagination and printing carry over as they are.
    /// </summary>
    public static SettingsPackage MigrateV1ToV2(SettingsPackage package)
    {
        var contents = package.Contents;
        // Page templates receive the original naming settings because they need the version-1
        // ArrText and OrchText labels, which the migrated naming settings do not carry.
        var migratedContents = new SettingsPackageContents
        {
            FileNaming = contents.FileNaming is { } fileNaming ? MigrateFileNaming(fileNaming) : null,
            Instrumentation = contents.Instrumentation is { } instrumentation
                ? MigrateInstrumentation(instrumentation) : null,
            Integrations = contents.Integrations,
            Pagination = contents.Pagination,
            InstrumentLibrary = contents.InstrumentLibrary is { } library
                ? MigrateInstrumentLibrary(library) : null,
            Printing = contents.Printing,
            PageTemplates = contents.PageTemplates is { } pageTemplates
                ? MigratePageTemplates(pageTemplates, contents.FileNaming) : null
        };

        // Only FormatVersion changes; every other manifest field is copied.
        var manifest = new SettingsPackageManifest
        {
            Format = package.Manifest.Format,
            FormatVersion = 2,
            PackageId = package.Manifest.PackageId,
            CreatedUtc = package.Manifest.CreatedUtc,
            ApplicationVersion = package.Manifest.ApplicationVersion,
            Platform = package.Manifest.Platform,
            Contents = package.Manifest.Contents,
            ContainsCredentials = package.Manifest.ContainsCredentials,
            ContainsPrinterDriverSettings = package.Manifest.ContainsPrinterDriverSettings
        };

        return new SettingsPackage(manifest, migratedContents);
    }

    /// <summary>
    /// The three separator lists pass through
    /// ReservedUnderscoreSeparatorMigration.WithoutUnderscore, and all other instrumentation fields
    /// are kept.
    /// </summary>
    private static InstrumentationSettingsDto MigrateInstrumentation(InstrumentationSettingsDto instrumentation) => new()
    {
        PrimaryInstrumentationSeparators =
            ReservedUnderscoreSeparatorMigration.WithoutUnderscore(instrumentation.PrimaryInstrumentationSeparators),
        SecondaryInstrumentationSeparators =
            ReservedUnderscoreSeparatorMigration.WithoutUnderscore(instrumentation.SecondaryInstrumentationSeparators),
        TertiaryInstrumentationSeparators =
            ReservedUnderscoreSeparatorMigration.WithoutUnderscore(instrumentation.TertiaryInstrumentationSeparators),
        LeftBrackets = instrumentation.LeftBrackets,
        RightBrackets = instrumentation.RightBrackets,
        DoublingSymbols = instrumentation.DoublingSymbols,
        QuickInstrumentations = instrumentation.QuickInstrumentations,
        ParsingSchemes = instrumentation.ParsingSchemes,
        EnsembleShorthands = instrumentation.EnsembleShorthands
    };

    /// <summary>
    /// Ensembles are emptied and the default is cleared. Every section is assigned to the built-in
    /// symphony orchestra. Its role comes from its id: the score section becomes Score, the soloist
    /// section becomes Soloist, and any other section becomes None.
    /// </summary>
    private static InstrumentLibraryDto MigrateInstrumentLibrary(InstrumentLibraryDto library) => new()
    {
        Ensembles = [],
        DefaultEnsembleId = null,
        Families = library.Families,
        Sections = library.Sections.Select(section => new SectionDto
        {
            Id = section.Id,
            EnsembleId = BuiltInEnsembles.SymphonyOrchestraId,
            Role = section.Id == Sections.ScoreSectionId ? SectionRole.Score
                : section.Id == Sections.SoloistSectionId ? SectionRole.Soloist
                : SectionRole.None,
            Kind = section.Kind,
            IsBuiltIn = section.IsBuiltIn,
            FamilyId = section.FamilyId,
            SectionWithinOrchestraIndex = section.SectionWithinOrchestraIndex,
            SectionDisplayIndex = section.SectionDisplayIndex,
            Names = section.Names,
            Abbreviations = section.Abbreviations
        }).ToArray(),
        Instruments = library.Instruments.Select(instrument => new InstrumentDto
        {
            Id = instrument.Id,
            Uic = instrument.Uic,
            FamilyId = instrument.FamilyId,
            Memberships = instrument.SectionId is { } sectionId && sectionId != Guid.Empty
                ? new[]
                {
                    new InstrumentMembershipDto
                    {
                        // A non-empty SectionId becomes the instrument's only membership. If
                        // SectionId is null or Guid.Empty, the existing memberships are kept.
                        SectionId = sectionId
                    }
                }
                : instrument.Memberships,
            Names = instrument.Names,
            Abbreviations = instrument.Abbreviations
        }).ToArray()
    };

    /// <summary>
    /// LegacyNumberingSuffix.Convert runs first. The components it marks for removal, and
    /// components not in use, are left out of the template. The remaining components, ordered by
    /// DisplayIndex, go to LegacyFileNameTemplate.Convert together with the arr and orch tokens and
    /// labels.
    /// </summary>
    private static FileNamingSettingsDto MigrateFileNaming(FileNamingSettingsDto fileNaming)
    {
        var components = fileNaming.Components ?? [];

        var suffix = LegacyNumberingSuffix.Convert(
            components,
            c => c.Token,
            c => c.IsPunctuation,
            c => c.InUse,
            c => c.DisplayIndex);

        var template = LegacyFileNameTemplate.Convert(
            components
                .Where(c => c.InUse && !suffix.Remove.Contains(c))
                .OrderBy(c => c.DisplayIndex)
                .Select(c => (c.Token, c.IsPunctuation))
                .ToArray(),
            fileNaming.ArrText?.Token,
            fileNaming.ArrText?.DisplayText,
            fileNaming.OrchText?.Token,
            fileNaming.OrchText?.DisplayText);

        // Missing values get defaults: Number for section, player-within-orchestra and
        // within-section numbering, a start number of 1, empty text and no Roman numerals. Explicit
        // sub-number settings win. Otherwise, if the legacy suffix was in use, its separator is
        // adopted and overdubs are set to true; if not, both stay null.
        var profile = new FileNamingProfileDto
        {
            EnsembleId = BuiltInEnsembles.SymphonyOrchestraId,
            FileNameTemplate = template.Template,
            FileNameTemplateNeedsReview = template.NeedsReview,
            SectionNumberStyle = fileNaming.SectionNumberStyle ?? FileNameNumberStyle.Number,
            PlayerWithinOrchestraNumberStyle =
                fileNaming.PlayerWithinOrchestraNumberStyle ?? FileNameNumberStyle.Number,
            PlayerWithinSectionNumberStyle = fileNaming.PlayerWithinSectionNumberStyle ?? FileNameNumberStyle.Number,
            PlayerWithinOrchestraNumberStartNumber = fileNaming.PlayerWithinOrchestraNumberStartNumber ?? 1,
            DoublingText = fileNaming.DoublingText ?? "",
            InstrumentAndNumberSeparator = fileNaming.InstrumentAndNumberSeparator ?? "",
            UseRomanPartNumbers = fileNaming.UseRomanPartNumbers ?? false,
            OverdubAbbreviation = fileNaming.OverdubAbbreviation ?? "",
            SubNumberStyle = fileNaming.SubNumberStyle,
            SubNumberSeparator = fileNaming.SubNumberSeparator ?? (suffix.WasInUse ? suffix.Separator : null),
            SubNumberOverdubs = fileNaming.SubNumberOverdubs
                ?? (suffix.WasInUse ? true : (bool?)null),
            SubNumberInPartName = fileNaming.SubNumberInPartName,
            CombinedPartNameStyle = fileNaming.CombinedPartNameStyle,
            CombinedPartsSkipNumbers = fileNaming.CombinedPartsSkipNumbers,
            NameSubNumberStyle = fileNaming.NameSubNumberStyle,
            NameSubNumberSeparator = fileNaming.NameSubNumberSeparator
        };

        // Only the single profile survives, so ArrText, OrchText and the component list are
        // dropped here.
        return new FileNamingSettingsDto
        {
            Profiles = new[] { profile },
            NamingGroups = Array.Empty<SectionNamingGroupDto>()
        };
    }

    /// <summary>
    /// The templates are changed in place and the same object is returned, so the input package's
    /// templates change as well.
    /// </summary>
    private static PageTemplateSettingsDto MigratePageTemplates(
        PageTemplateSettingsDto pageTemplates, FileNamingSettingsDto? fileNaming)
    {
        // The labels fall back to "Arr." and "Orch." when the naming settings or their text
        // entries are missing.
        var arrLabel = fileNaming?.ArrText?.DisplayText ?? "Arr.";
        var orchLabel = fileNaming?.OrchText?.DisplayText ?? "Orch.";

        foreach (var template in pageTemplates.Templates)
        {
            foreach (var canvasObject in template.CanvasObjects)
            {
                // Position is scaled for every canvas object, size only for rectangular ones.
                canvasObject.RelativeXMillimeters = AsPrinted(canvasObject.RelativeXMillimeters);
                canvasObject.RelativeYMillimeters = AsPrinted(canvasObject.RelativeYMillimeters);

                if (canvasObject is RectangularCanvasObjectModel rectangle)
                {
                    rectangle.WidthMillimeters = AsPrinted(rectangle.WidthMillimeters);
                    rectangle.HeightMillimeters = AsPrinted(rectangle.HeightMillimeters);
                }

                if (canvasObject is WorkDetailsCanvasObjectModel workDetails)
                {
                    workDetails.TextTemplate = WorkDetailsTemplate.ConvertLabels(
                        workDetails.TextTemplate, arrLabel, orchLabel);
                }
            }
        }

        return pageTemplates;
    }

    /// <summary>
    /// The length is scaled by 4/3 and then rounded by LengthPrecision.Round; for example, 30
    /// becomes 40 and 7.5 becomes 10.
    /// </summary>
    private static double AsPrinted(double millimetres) =>
        LengthPrecision.Round(millimetres * 4d / 3d);
}
